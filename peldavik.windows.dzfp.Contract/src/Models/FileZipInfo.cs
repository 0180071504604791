/*
 * Pairs an array of file names with a single zip name.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class FileZipInfo
    {
        public string[] FileNames { get; set; }
        public string ZipName { get; set; }
    }
}
