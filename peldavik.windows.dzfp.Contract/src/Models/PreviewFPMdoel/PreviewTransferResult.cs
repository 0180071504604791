/*
 * Nested result of a preview conversion. One record per nsrsbh and orgcode holds a list of
 * entries, and each entry has its own code, errmsg and fplx.
 */
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models.PreviewFPMdoel
{
    public class PreviewTransferResult  //预览转换结果对象
    {
        public string nsrsbh { get; set; }
        public string orgcode { get; set; }
        public string type { get; set; }
        public List<PreviewTransferDto> previewTransferDtoList { get; set; }
    }

    public class PreviewTransferDto  //预览转换结果对象
    {
        public string code { get; set; }
        public string errmsg { get; set; }
        public string fplx { get; set; }
        /// <summary>
        /// An entry can carry one item here and several in the list below. Nothing in these classes
        /// ties the two together.
        /// </summary>
        public PreviewTransferItemDto previewTransferItemDto { get; set; }
        public List<PreviewTransferItemDto> previewTransferItemDtoList { get; set; }
    }

    public class PreviewTransferItemDto
    {
        public string fphm { get; set; }
        public string fpdm { get; set; }
        /// <summary>
        /// Kept as text like fphm, so nothing here checks it numerically against fphm.
        /// </summary>
        public string fphmEnd { get; set; }
    }

}
