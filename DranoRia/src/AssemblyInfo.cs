using System.Runtime.CompilerServices;

// 本库没有对外入口，各业务类均为 internal
[assembly: InternalsVisibleTo("DranoRia.Tests")]
[assembly: InternalsVisibleTo("DranoRia.Example")]
