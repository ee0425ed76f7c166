namespace Zensalix.Models
{
    /// <summary>The single MailSettings row (Id=1), as MailService reads and writes it.</summary>
    public class MailSettings
    {
        public string GmailAddress { get; set; } = string.Empty;
        public string AppPassword { get; set; } = string.Empty;
        public string DefaultSubject { get; set; } = "جدول التوقيت";
        public string DefaultBody { get; set; } = "السلام عليكم {اسم}،\nتجدون في المرفق جدول توقيتكم.\nمع التحية.";
    }
}
