using System;
using System.Collections.Generic;

namespace Keysight.FWUpdate
{
    /// <summary>
    /// Maps each supported model number to the class that updates it; package and instrument checks
    /// use only these keys.
    /// </summary>
    static class InstrumentDictionary
    {
        //Key: ModelNumber
        //Value: Instrument
        //Description: Class containing commands for updating the indicated model number
        public static Dictionary<string, Type> instDict;


        static InstrumentDictionary()
        {
            instDict = new Dictionary<string, Type>();

            instDict.Add("RP7978A", typeof(TitanPv));
            instDict.Add("RP7979A", typeof(TitanPv));
        }
    }
}
