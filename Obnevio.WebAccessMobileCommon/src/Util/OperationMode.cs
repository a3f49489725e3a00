/*
 * Chooses the deployment mode once at type initialization: Cloud when the CloudMode app setting is
 * true, otherwise OnPremises.
 */
using Obnevio.WebAccessMobileConfig.Util;
using System.Configuration;
#nullable enable
namespace Obnevio.WebAccessMobileCommon.Util
{
    public static class OperationMode
    {
        public static readonly Mode Mode = StringUtil.GetBooleanValue(ConfigurationManager.AppSettings["CloudMode"], false) ? Mode.Cloud : Mode.OnPremises;
    }

}
