/*
 * Keeps one integer serial number as the first line of a text file. Reading a missing or
 * unparsable file resets the value to 1 and writes that back; assigning writes the new value over
 * the file.
 */
using System;
using System.IO;

namespace MiriRio
{
    [ClassName("SerialnumberHandler")]
    public class SerialnumberHandler
    {
        private string _serialnumberPath;
        public int Serialnumber
        {
            get
            {
                if (!_serialnumberPath.FileExists())
                {
                    Serialnumber = 1;
                    return 1;
                }
                int sn;
                string snText = String.Empty;
                using (StreamReader reader = new StreamReader(_serialnumberPath))
                {
                    snText = reader.ReadLine();
                }
                // A parse failure, including an empty file where ReadLine returns null, falls back
                // to 1 and rewrites the file.
                if (!Int32.TryParse(snText, out sn))
                {
                    sn = 1;
                    Serialnumber = sn;
                }
                return sn;
            }
            set
            {
                _serialnumberPath.FileWriteText(value.ToString());
            }
        }
        public SerialnumberHandler(string serialnumberPath)
        {
            _serialnumberPath = serialnumberPath;
        }
    }
}
