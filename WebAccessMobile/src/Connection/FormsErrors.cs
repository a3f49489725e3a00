namespace Obnevio.WebAccessMobile.Connection
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Error message model to use for return.
    /// </summary>
    [DataContract]
    public class FormsErrors
    {
        /// <summary>
        /// Gets or sets the errors.
        /// </summary>
        /// <value>
        /// The errors.
        /// </value>
        [DataMember(Name = "errors")]
        public FormsError[] Errors { get; set; }
    }

    /// <summary>
    /// One entry of FormsErrors.Errors. The DataMember names fix the JSON keys as lowercase status,
    /// code and message, whatever the C# property names are. Status is read as an int.
    /// </summary>
    [DataContract]
    public class FormsError
    {
        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        [DataMember(Name = "status")]
        public int Status { get; set; }

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>
        /// The code.
        /// </value>
        [DataMember(Name = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
