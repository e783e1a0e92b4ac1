namespace WebAdmin.Configuration.Models
{
    /// <summary>
    /// Outcome a form passes as the "Result" route value when it redirects back to its page, so
    /// the page can tell it.
    /// </summary>
    public enum Message
    {
        Saved
    }
}
