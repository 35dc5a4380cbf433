// Stand-in for the historian access types of the tag metadata server's client library.
namespace ArchestrA
{
    /// <summary>
    /// Storage types of historian tags.
    /// </summary>
    public enum HistorianDataType
    {
        /// <summary>A discrete value.</summary>
        Digital,

        /// <summary>A 16-bit integer.</summary>
        Int2,

        /// <summary>An unsigned 16-bit integer.</summary>
        UInt2,

        /// <summary>A 32-bit integer.</summary>
        Int4,

        /// <summary>An unsigned 32-bit integer.</summary>
        UInt4,

        /// <summary>A single precision number.</summary>
        Float,

        /// <summary>A double precision number.</summary>
        Double,

        /// <summary>A string.</summary>
        String,

        /// <summary>A wide string.</summary>
        WString,

        /// <summary>An event.</summary>
        Event,

        /// <summary>A structure, such as a summary.</summary>
        Structure,
    }

    /// <summary>
    /// An error of a call to the tag metadata server.
    /// </summary>
    public class HistorianAccessError
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HistorianAccessError"/> class.
        /// </summary>
        /// <param name="errorType">Where the error arose.</param>
        /// <param name="errorCode">What went wrong.</param>
        public HistorianAccessError(ErrorTypeValue errorType, ErrorValue errorCode)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>Where an error arose.</summary>
        public enum ErrorTypeValue
        {
            /// <summary>On the way to the server.</summary>
            Network,
        }

        /// <summary>What went wrong.</summary>
        public enum ErrorValue
        {
            /// <summary>Nothing.</summary>
            Success,

            /// <summary>The server can't be reached.</summary>
            PublishedServerNotAvailable,

            /// <summary>There is no data to return.</summary>
            DataNotAvailable,
        }

        /// <summary>Gets what went wrong.</summary>
        public ErrorValue ErrorCode { get; }

        /// <summary>Gets a readable sentence for the error.</summary>
        public string ErrorDescription
        {
            get
            {
                switch (this.ErrorCode)
                {
                    case ErrorValue.Success:
                        return "The operation succeeded.";
                    case ErrorValue.PublishedServerNotAvailable:
                        return "The tag metadata server is not available.";
                    default:
                        return "No data is available.";
                }
            }
        }
    }

    /// <summary>
    /// The metadata of a historian tag.
    /// </summary>
    public class HistorianTag
    {
        /// <summary>Gets or sets the tag's name.</summary>
        public string TagName { get; set; }

        /// <summary>Gets or sets the tag's description.</summary>
        public string TagDescription { get; set; }

        /// <summary>Gets or sets the tag's engineering unit.</summary>
        public string EngineeringUnit { get; set; }

        /// <summary>Gets or sets the tag's storage type.</summary>
        public HistorianDataType TagDataType { get; set; }

        /// <summary>Gets or sets a value indicating whether the structure is an analog summary.</summary>
        public bool AnalogSummaryTag { get; set; }

        /// <summary>Gets or sets a value indicating whether the structure is a state summary.</summary>
        public bool StateSummaryTag { get; set; }
    }

    /// <summary>
    /// The account and namespace of a metadata query.
    /// </summary>
    public class MetadataNamespace
    {
        /// <summary>Gets or sets the account.</summary>
        public string Account { get; set; }

        /// <summary>Gets or sets the namespace.</summary>
        public string Namespace { get; set; }

        /// <summary>Gets or sets the password.</summary>
        public string Password { get; set; }
    }
}
