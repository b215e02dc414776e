namespace LandaLin.Core.Helpers
{
    /// <summary>
    /// The reply of reCAPTCHA's siteverify: {"success": true|false, ...}.
    /// </summary>
    public class CaptchaResponse
    {
        public bool Success { get; set; }
    }
}
