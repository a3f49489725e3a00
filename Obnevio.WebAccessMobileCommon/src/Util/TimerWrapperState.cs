using System;
using Web.Util;

namespace Obnevio.WebAccessMobileCommon.Util
{
    ///<Summary> 
    /// object that is passed to underlying TimerWrapper
    ///</Summary>
    public class TimerWrapperState
    {
        //timer object
        public TimerWrapper timer;

        //name of the timer
        public String timerName;

        //delegate object that is associated to the timer
        public Object state;

        //guid which uniquely identifies each timer object
        public String timerGuid;
    }
}
