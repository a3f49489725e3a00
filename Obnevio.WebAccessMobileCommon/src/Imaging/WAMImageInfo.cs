using Obnevio.Imaging;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using System;

namespace Obnevio.WebAccessMobileCommon.Imaging
{

    /// <summary>
    /// class to store image info
    /// </summary>
    internal class WAMImageInfo : IDisposable
    {
        /// <summary>
        /// data member document ID
        /// </summary>
        public int m_documentID { get; set; }

        /// <summary>
        /// data member file path
        /// </summary>
        public string m_filepath { get; set; }

        /// <summary>
        /// data member bitmap. Should only use in Post-5.0 calls.
        /// </summary>
        public LfiWriteableBitmap m_bitmap { get; set; }

        /// <summary>
        /// Dispose of the WAMImageInfo object
        /// </summary>
        public void Dispose()
        {
            // The bitmap is set to null even when Dispose throws, so a second Dispose call does
            // nothing.
            if(this.m_bitmap != null)
            {
                try
                {
                    this.m_bitmap.Dispose();
                }
                catch (Exception exception)
                {
                    // Dispose errors are logged as warnings and not rethrown, so disposing this
                    // object never fails.
                    AppServerLogger.LogException(exception, WAMLoggingOptions.LogLevel.Important, AppServerLogger.ErrorType.Entry, "WAMImageInfo/Dispose");
                }
                finally
                {
                    this.m_bitmap = null;
                }
            }
        }

        /// <summary>
        /// default constructor
        /// </summary>
        public WAMImageInfo()
        {
            this.m_documentID = 0;
            this.m_filepath = "";
            this.m_bitmap = null;
        }
    }
}
