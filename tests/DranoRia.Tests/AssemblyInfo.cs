using Xunit;

// 代替品的状态库由环境变量指定，测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]
