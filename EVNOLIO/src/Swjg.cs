/*
 * Plain holder for two public strings, DM and MC.
 */
namespace EVNOLIO
{
    public class Swjg
    {
        public string DM;
        public string MC;
    }
}
