// Stands in for LfOCRLib (not shipped): the WCF contract of the OCR and image-processing service
// and the data it returns. The service behind it is the stand-in in LfOCRService.cs.
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace LfOCRLib
{
    [ServiceContract]
    [ServiceKnownType(typeof(Dictionary<string, object>))]
    public interface ILfOCRService
    {
        /// <summary>Answers when the service is reachable.</summary>
        [OperationContract]
        void GetServiceInfo();

        [OperationContract]
        LfOCRLanguagesResponse GetSupportedLanguages();

        /// <summary>OCR of each file; options: "Language" (one of GetSupportedLanguages).</summary>
        [OperationContract]
        LfOCRResponseRaw doOCRRawEx(string[] files, Dictionary<string, object> options);

        /// <summary>Straightens the page into the output directory; cropType "FLAT" (one page) or "BOOK" (two pages).</summary>
        [OperationContract]
        LfOCRFilesResponse DewarpImage(string outputDirectoryPath, string inputImagePath, string cropType);

        /// <summary>Request: "path" (input image) and "options" (MARGIN_PERCENT, THRESHOLD, GRAYSCALE, TEXTENHANCE).</summary>
        [OperationContract]
        LfOCRFilesResponse EnhanceImage(string outputDirectoryPath, Dictionary<string, object> enhanceImageRequest);
    }

    /// <summary>OCR result per file sent: the text, and the word locations.</summary>
    [DataContract]
    public class LfOCRResponseRaw
    {
        [DataMember]
        public List<string> Text { get; set; } = new List<string>();

        [DataMember]
        public List<byte[]> Locations { get; set; } = new List<byte[]>();
    }

    /// <summary>Files written by the service.</summary>
    [DataContract]
    public class LfOCRFilesResponse
    {
        [DataMember]
        public List<string> Files { get; set; } = new List<string>();
    }

    [DataContract]
    public class LfOCRLanguagesResponse
    {
        [DataMember]
        public List<string> Languages { get; set; } = new List<string>();
    }
}
