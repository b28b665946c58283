/*
 * Wraps an MdtLicenseFile with the user name, machine name and time of the operation, and moves it
 * between JSON files and the database. Write and Save both restamp these three fields before
 * storing, while Read restores the stamps held in the file.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MiriRio
{
    public class ProductLicense
    {
        public string UserName { get; set; }
        public string PcName { get; set; }
        public string Time { get; set; }
        
        public MdtLicenseFile License { get; set; }

        public ProductLicense()
        {
            UserName = Environment.UserName;
            PcName = Environment.MachineName;
            Time = DateTimeMethods.Now;
            License = new MdtLicenseFile();
        }

        public ProductLicense(MdtLicenseFile licenseFile)
        {
            UserName = Environment.UserName;
            PcName = Environment.MachineName;
            Time = DateTimeMethods.Now;
            License = licenseFile;
        }

        /// <summary>
        /// Copies all four properties from the deserialized copy, so License becomes the object
        /// built from the file. If reading or parsing fails, the error is only logged and nothing
        /// changes.
        /// </summary>
        public void Read(string path)
        {
            try
            {
                string jsonFile = path.FileReadText();
                var other = JsonConvert.DeserializeObject<ProductLicense>( jsonFile );

                UserName = other.UserName;
                PcName = other.PcName;
                Time = other.Time;
                License = other.License;
            }
            catch (Exception)
            { LogHandler.Log("Could not read {0}", path); }
        }

        public void Write(string path)
        {
            UserName = Environment.UserName;
            PcName = Environment.MachineName;
            Time = DateTimeMethods.Now;

            // Null properties are left out and the output is indented; the date converter only
            // affects DateTime values.
            JsonSerializer serializer = new JsonSerializer
                                        {
                                            NullValueHandling = NullValueHandling.Ignore,
                                            Formatting = Formatting.Indented
                                        };
            serializer.Converters.Add(new JavaScriptDateTimeConverter());

            // Passing false overwrites any existing file at path rather than appending to it.
            using ( StreamWriter sw = new StreamWriter( path, false ) )
            {
                using ( JsonWriter writer = new JsonTextWriter( sw ) )
                {
                    serializer.Serialize( writer, this );
                }
            }
        }

        public void Save( Action noConnection )
        {
            UserName = Environment.UserName;
            PcName = Environment.MachineName;
            Time = DateTimeMethods.Now;

            // Loops until DatabaseHandler.SendMdtLicense succeeds, running noConnection between
            // tries, so the call blocks while no connection is available.
            while (!DatabaseHandler.SendMdtLicense(this))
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
