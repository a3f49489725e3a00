using System;
using System.Linq;
using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Builds the watermarks put on exported and printed pages: a group watermark (its text, with
    /// the size, position, angle, header and footer of the repository's watermark options; the
    /// header and footer still hold their tokens), the watermark of a tag, and the watermark of a
    /// repository under a demo licence.
    /// </summary>
    [Serializable]
    public class WAMWatermarkSpecHelper
    {
        private const string DemoWatermarkText = "DEMO";

        public WatermarkSpecification CreateGroupWatermark(string watermark, Session session)
        {
            RepositoryOptions options = new RepositoryOptions(session);
            WatermarkSpecification specification = new WatermarkSpecification();
            // The exporter draws no watermark for empty text, so blank text becomes an invisible
            // character, which keeps the header and footer.
            specification.Text = string.IsNullOrWhiteSpace(watermark) ? "\u0001" : watermark;
            specification.Span = options.WatermarkPointSize;
            specification.FooterText = Convert.ToString(options.WatermarkFooter);
            specification.FooterScale = options.WatermarkFooterPointSize;
            specification.HeaderText = Convert.ToString(options.WatermarkHeader);
            specification.HeaderScale = options.WatermarkHeaderPointSize;
            specification.Position = options.WatermarkPosition;
            specification.Angle = options.WatermarkRotationAngle;
            return specification;
        }

        public WatermarkSpecification CreateTagWatermark(int tagId, Session session)
        {
            TagInfo tag = Tag.GetInfo(tagId, session);
            WatermarkSpecification specification = new WatermarkSpecification();
            specification.Text = tag.WatermarkText;
            specification.Span = tag.WatermarkTextSize;
            specification.Position = tag.WatermarkPosition;
            specification.Angle = tag.WatermarkRotationAngle;
            specification.HeaderText = "";
            specification.FooterText = "";
            return specification;
        }

        public static WatermarkSpecification CreateDemoWatermark()
        {
            WatermarkSpecification specification = new WatermarkSpecification();
            specification.Text = DemoWatermarkText;
            specification.HeaderText = "";
            specification.FooterText = "";
            return specification;
        }

        /// <summary>
        /// True when the repository server of the session runs under a demo licence.
        /// </summary>
        public static bool HasDemoLicense(Session session)
        {
            return session.Repository.GetServer().Features.Contains("Demo");
        }
    }
}
