using System;

namespace WebAccessMobileCommon.Metadata
{
    /// <summary>
    /// A template as listed to the client: its id, name and color.
    /// </summary>
    [Serializable]
    public class WAMTemplateInfo
    {
        public int id;
        public string name;
        public string color;

        public WAMTemplateInfo(int id, string name, string color)
        {
            this.id = id;
            this.name = name;
            this.color = color;
        }
    }
}
