namespace Obnevio.WebAccessMobile.Base
{
    // simple attribute to indicate that a web method it meant for consumption within WAM
    public class WAMWebMethod : System.Attribute
    {
    }
}
