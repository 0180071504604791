/*
 * A shared, settable value read across the program; it starts empty, which means no push.
 */
namespace peldavik.windows.dzfp.Common.Print
{
    public static class PreviewGlobalValue
    {
        /// <summary>
        /// 当前的预览推送："PreviewHmdmResultPush"、"PreviewHmdmResultV2Push"，空为不推送
        /// </summary>
        public static string previewType { get; set; } = "";
    }
}
