using peldavik.windows.dzfp.BillingAssistant.Views.Hooks;


namespace peldavik.windows.dzfp.BillingAssistant.Views.CardSetting
{
    public class CardSettingFactor
    {

    }
}
