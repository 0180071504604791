/*
 * Preview reply whose datas field is plain text rather than a nested object.
 */
namespace peldavik.windows.dzfp.Contract.Models.PreviewFPMdoel
{
    public class PreviewResult
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string datas { get; set; }
    }
}
