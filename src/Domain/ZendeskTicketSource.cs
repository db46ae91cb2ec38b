namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents a Zendesk ticket source
    /// </summary>
    public enum ZendeskTicketSource
    {
        /// <summary>
        /// Contact form
        /// </summary>
        ContactForm = 10,

        /// <summary>
        /// Customer account
        /// </summary>
        CustomerAccount = 20,

        /// <summary>
        /// Admin
        /// </summary>
        Admin = 30,

        /// <summary>
        /// Return request
        /// </summary>
        ReturnRequest = 40,

        /// <summary>
        /// Order page
        /// </summary>
        OrderPage = 50
    }
}
