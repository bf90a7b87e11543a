/*
 * Read-only description of one image asset, built from a JSON object. WsbLocalizedProductDetails
 * builds one per entry of its images array, and WsbApplication.ArtworkUrl chooses among them by
 * Height times Width.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbImage
    {
        #region Public properties

        public String Location { get; private set; }

        public String Purpose { get; private set; }

        public int Height { get; private set; }

        public int Width { get; private set; }

        public String Caption { get; private set; }

        public String BackgroundColor { get; private set; }

        public String ForegroundColor { get; private set; }

        public Int64 FileSize { get; private set; }

        #endregion

        #region Constructors

        internal WsbImage()
        {
        }

        /// <summary>
        /// Missing string keys become empty strings.
        /// </summary>
        internal WsbImage(JObject jsonObject) : this()
        {
            this.Location = (string)jsonObject["location"] ?? "";
            this.Purpose = (string)jsonObject["purpose"] ?? "";
            this.Caption = (string)jsonObject["caption"] ?? "";
            this.BackgroundColor = (string)jsonObject["backgroundColor"] ?? "";
            this.ForegroundColor = (string)jsonObject["foregroundColor"] ?? "";

            // Missing height, width or fileSize keys leave the value at 0. An image without size
            // data therefore has area 0 and ranks below any image with a positive area in
            // ArtworkUrl.
            JToken json;
            json = jsonObject["height"];
            if (json != null)
            {
                this.Height = (int)json;
            }

            json = jsonObject["width"];
            if (json != null)
            {
                this.Width = (int)json;
            }

            json = jsonObject["fileSize"];
            if (json != null)
            {
                this.FileSize = (Int64)json;
            }
        }

        #endregion
    }
}
