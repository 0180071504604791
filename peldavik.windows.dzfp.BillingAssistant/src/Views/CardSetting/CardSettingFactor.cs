

/*
 * Declares CardSettingFactor, a public class that has no members.
 */
namespace peldavik.windows.dzfp.BillingAssistant.Views.CardSetting
{
    public class CardSettingFactor
    {

    }
}
