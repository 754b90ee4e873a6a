namespace cyrolor.License
{
    /// <summary>
    /// The licence state every component checks before it solves. This build holds no activation:
    /// no key, file, date, setting or server makes it licensed, so each check reports InvalidReason.
    /// </summary>
    public static class LicenseManager
    {
        public static bool IsLicensed { get; private set; }

        public static string InvalidReason => "No valid cyrolor licence was found, so this component does not run.";
    }
}
