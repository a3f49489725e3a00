namespace Obnevio.WebAccessMobileConfig.Util
{
    /// <summary>How a repository profile signs in (IRepositoryConfiguration.SetProfileAutoLoginType).</summary>
    public enum ProfileLoginTypeChoice
    {
        PromptForLogin,
        AutoLogin,
        Disabled
    }
}
