namespace DranoRia
{
    /// <summary>
    /// 页边距设置类
    /// </summary>
    internal class YBJSZ
    {
        /// <summary>
        /// 设置指定税控盘的页边距
        /// </summary>
        /// <param name="fplxdm">发票类型代码</param>
        /// <param name="left">左边距</param>
        /// <param name="top">上边距</param>
        internal static void Operate(string fplxdm, string left, string top)
        {
            // Request 20003; note the parameter order is left then top, while the nodes are
            // written top then left.
            Skpc request = new Skpc("20003", "页边距设置");
            request.AddNode("fplxdm", fplxdm);
            request.AddNode("top", top);
            request.AddNode("left", left);

            request.Operate(true);
        }
    }
}
