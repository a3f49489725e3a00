using System.Linq;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// Represents a single item of import.  An import entry may consist
    /// of an image path, a text buffer, and a text location buffer
    /// </summary>
    public class ImportEntry
    {
        /// <summary>
        /// A path to the page image. The other two paths carry OCR output and may be absent for a
        /// page without OCR.
        /// </summary>
        public string ImagePath { get; private set; }

        /// <summary>
        /// A set of text that was OCR'd from the image at imagePath.
        /// </summary>
        public string TextPath { get; private set; }

        /// <summary>
        /// A set of XML text that stores the OCR text location.
        /// </summary>
        public string TextLocPath { get; private set; }

        /// <summary>
        /// Constructor for ImportEntry.
        /// </summary>
        /// <param name="imagePath">the path to the image file.</param>
        /// <param name="textPath">the path to text  that is the result of OCR.</param>
        /// <param name="textLocPath">the path to an xml string that stores text location.</param>
        public ImportEntry(string imagePath, string textPath, string textLocPath)
        {
            // Stored unchecked, so any of the three paths may be null.
            this.ImagePath = imagePath;
            this.TextPath = textPath;
            this.TextLocPath = textLocPath;
        }
    }
}
