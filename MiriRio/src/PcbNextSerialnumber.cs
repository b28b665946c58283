/*
 * Records the next serial number for an item together with a time stamp, and pushes it to the
 * database through Save.
 */
using System;
using Newtonsoft.Json;

namespace MiriRio
{
    [Serializable]
    [ClassName( "CpuNextSerialnumber" )]
    public class PcbNextSerialnumber
    {
        #region Attributes, Constructors

        public UInt32 ItemNr { get; set; }
        public UInt32 SerialNr { get; set; }
        public string Time { get; set; }

        public PcbNextSerialnumber()
        {
            ItemNr = 0;
            SerialNr = 0;
            Time = DateTimeMethods.Now;
        }

        public PcbNextSerialnumber(uint itemNr, uint serial)
        {
            ItemNr = itemNr;
            SerialNr = serial;
            Time = DateTimeMethods.Now;
        }

        #endregion

        /// <summary>
        /// Refreshes Time once, then retries DatabaseHandler.SendPcbNextSerial until it returns
        /// true, running noConnection after each failed try. The call never returns while sending
        /// keeps failing.
        /// </summary>
        public void Save(Action noConnection)
        {
            Time = DateTimeMethods.Now;
            while (!DatabaseHandler.SendPcbNextSerial(this))
            {
                noConnection.Execute();
            }
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
