// Stand-in for the in-house client status library com.peldavik.fp.BreakLib (not in the repo): the
// context the program fills in for the status reports.
namespace com.peldavik.fp.BreakLib.Client
{
    public class SharedContext
    {
        public static SharedContext Instance { get; } = new SharedContext();

        public string ApiBaseUrl;
        public string ClientVersion;
        public string CorpId;
        public string CorpDescription;
        public string TaxDeviceType;
        public string UserId;
        public string WorkingTaxCode;
    }
}
