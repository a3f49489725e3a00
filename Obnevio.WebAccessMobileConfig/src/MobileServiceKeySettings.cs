/*
 * Maps a node's map-service key attributes and its Esri child to and from
 * MobileServiceKeySettingsDataContract. The getter copies each attribute, together with the Esri
 * contract, into a new contract object, and the setter writes them back onto the node.
 */
using System.Xml.XPath;
using Obnevio.WebAccessMobileConfig.DataContract;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
  public class MobileServiceKeySettings : ConfigNode<MobileServiceKeySettingsDataContract>
  {
    public MobileServiceKeySettings(XPathNavigator navigator) : base(navigator) { }

    public string GoogleAPIKey
    {
      get
      {
        return GetAttribute("GoogleAPIKey");
      }
      set
      {
        SetAttribute("GoogleAPIKey", value);
      }
    }

    public string GoogleAPIKeyIOS
    {
      get
      {
        return GetAttribute("GoogleAPIKeyIOS");
      }
      set
      {
        SetAttribute("GoogleAPIKeyIOS", value);
      }
    }

    public string GoogleAPIKeyJavascript
    {
      get
      {
        return GetAttribute("GoogleAPIKeyJavascript");
      }
      set
      {
        SetAttribute("GoogleAPIKeyJavascript", value);
      }
    }

    public string BingMapsAPIKey
    {
      get
      {
        return GetAttribute("BingMapsAPIKey");
      }
      set
      {
        SetAttribute("BingMapsAPIKey", value);
      }
    }

    public EsriSettings Esri
    {
      get
      {
        // Each read wraps a new EsriSettings around a clone of the Esri child, so this object's
        // own navigator is not moved.
        return new EsriSettings(GetOrCreateSingleChildNode("Esri").Clone());
      }
    }

    public override MobileServiceKeySettingsDataContract DataContract
    {
      get
      {

        // A fresh snapshot is built on every read; changing it does not touch the XML until it is
        // assigned back.
        return new MobileServiceKeySettingsDataContract()
        {
          GoogleAPIKey = GoogleAPIKey,
          GoogleAPIKeyIOS = GoogleAPIKeyIOS,
          GoogleAPIKeyJavascript = GoogleAPIKeyJavascript,
          BingMapsAPIKey = BingMapsAPIKey,
          Esri = Esri.DataContract
        };
      }
      set
      {
        // A null contract leaves every attribute unchanged. Otherwise each of the four keys is
        // passed to SetAttribute with the contract's value, null included, and the Esri contract
        // is handed on to the Esri child.
        if (value != null)
        {
          this.GoogleAPIKey = value.GoogleAPIKey;
          this.GoogleAPIKeyIOS = value.GoogleAPIKeyIOS;
          this.GoogleAPIKeyJavascript = value.GoogleAPIKeyJavascript;
          this.BingMapsAPIKey = value.BingMapsAPIKey;
          this.Esri.DataContract = value.Esri;
        }
      }
    }
  }
}
