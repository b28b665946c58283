/*
 * Wraps every HTTP exchange with the production server behind static methods. Send methods upload
 * an object's ToString JSON to a route built from its keys, and Get methods download a JSON list
 * from a route built from their arguments. All routes are relative to the base address set in the
 * static constructor, and each route prefix selects one kind of record: PD, SN, FW, PT, AT or
 * MdtLicense. No public method throws on network or parse trouble. Senders return false instead,
 * and getters return an empty list with success false; both log the request string.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace MiriRio
{


    /// <summary>
    /// Handles all access to database for environment settings
    /// </summary>
    [ClassName("DatabaseHandler")]
    public static class DatabaseHandler
    {
        #region fields
        private static string _url;
        private static string _password;
        #endregion

        #region constructor
        static DatabaseHandler()
        {
            // The base address ends in a slash because every route is appended to it directly, as
            // in the ping and PostData requests.
            _url = @"https://productiontracker.example/";
            _password = @"<password>";
        }
        #endregion
        #region functions
        /// <summary>
        /// Verifies the connection to the server
        /// </summary>
        /// <returns>true if the server answered the ping</returns>
        public static bool VerifyConnection()
        {
            LogHandler.LogNewSection("Verifying database connection");
            try
            {

                // The check passes only if the ping route answers with status OK and a body equal
                // to pong in any letter case.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}ping", _url));
                // A null proxy sends the request straight to the server, ignoring any system proxy
                // setting; PostData and GetData do the same.
                request.Proxy = null;
                request.Method = "GET";

                //...webrequests response
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse raises a WebException for error statuses, so those land in the
                    // catch; this branch sees only other non-OK answers, such as 204.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        LogHandler.Log(response.StatusCode.ToString());
                        return false;
                    }

                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string result = reader.ReadToEnd();
                        LogHandler.Log(result);
                        return result.Equals("pong", StringComparison.InvariantCultureIgnoreCase);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// Post the pcb definition to the server
        /// </summary>
        /// <param name="result">object to send</param>
        /// <returns>true if result has been successfully stored</returns>
        public static bool SendPcbDefinition(PcbDefinition result)
        {
            // Definitions go out as PUT (replace true), while results further down go out as POST;
            // item 1234 goes to the base address plus PD/1234.
            return PostData("PD/" + result.ItemNr, result.ToString(), true);
        }
        /// <summary>
        /// Post the next pcb serial number to the server
        /// </summary>
        /// <param name="result">object to send</param>
        /// <returns>true if result has been successfully stored</returns>
        public static bool SendPcbNextSerial(PcbNextSerialnumber result)
        {
            // Also sent as PUT, to SN/ItemNr.
            return PostData("SN/" + result.ItemNr, result.ToString(), true);
        }
        /// <summary>
        /// Post the firmware result to the server
        /// </summary>
        /// <param name="result">object to send</param>
        /// <returns>true if result has been successfully stored</returns>
        public static bool SendFirmwareResult(FirmwareResult result)
        {
            // The route carries item, serial and CPU id, so item 1234, serial 56, CPU 2 posts to
            // FW/1234/56/2.
            return PostData("FW/" + result.ItemNr + "/" + result.SerialNr + "/" + result.CpuId, result.ToString(), false);
        }
        /// <summary>
        /// Post the pcb test result to the server
        /// </summary>
        /// <param name="result">object to send</param>
        /// <returns>true if result has been successfully stored</returns>
        public static bool SendPcbTestResult(PcbTestResult result)
        {
            return PostData("PT/" + result.ItemNr + "/" + result.SerialNr, result.ToString(), false);
        }
        /// <summary>
        /// Post the assembly test result to the server
        /// </summary>
        /// <param name="result">object to send</param>
        /// <returns>true if result has been successfully stored</returns>
        public static bool SendAssemblyTestResult(AssemblyTestResult result)
        {
            // For item 1234 and serial 56 the record is POSTed to AT/1234/56, with
            // AssemblyTestResult.ToString as the body.
            return PostData("AT/" + result.ItemNr + "/" + result.SerialNr, result.ToString(), false);
        }
        /// <summary>
        /// Post the MdtLicense result to the server
        /// </summary>
        /// <param name="result">object to send</param>
        /// <returns>true if result has been successfully stored</returns>
        public static bool SendMdtLicense(ProductLicense result)
        {
            // Keyed by the license's ProductSerial rather than by an item number.
            return PostData("MdtLicense/" + result.License.ProductSerial, result.ToString(), false);
        }
        /// <summary>
        /// Post data to the server
        /// </summary>
        /// <param name="requestString">request string</param>
        /// <param name="resultString">data to send</param>
        /// <param name="replace">if true http PUT else http POST</param>
        /// <returns>true if result has been successfully stored</returns>
        static bool PostData(string requestString, string resultString, bool replace)
        {
            try
            {
                var encoding = new UTF8Encoding();
                // ContentLength must be the byte count, not the character count: a string with one
                // é takes one more UTF-8 byte than it has characters.
                byte[] dataBytes = encoding.GetBytes(resultString);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}{1}", _url, requestString));
                request.Proxy = null;
                // Lets the server answer with gzip and unpacks the reply before it is read.
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.Method = replace ? "PUT" : "POST";
                request.ContentType = "application/json";
                request.ContentLength = dataBytes.Length;

                //...the request stream
                using (Stream postStream = request.GetRequestStream())
                {
                    //...write dataBytes to stream
                    postStream.Write(dataBytes, 0, dataBytes.Length);
                }

                //...webrequests response
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only status OK counts as stored; any other status that does not throw is
                    // logged together with the response body and reported as false.
                    if (response.StatusCode == HttpStatusCode.OK)
                        return true;

                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        LogHandler.Log("PostData {0} responded {1}: {2}", requestString, response.StatusCode, reader.ReadToEnd());
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Catches connection faults and the WebException that GetResponse raises for error
                // statuses; only the route is logged, not the exception details.
                LogHandler.Log("PostData {0} failed", requestString);
                return false;
            }
        }


        public static List<PcbDefinition> GetPcbDefinition(uint itemNr, out bool success)
        {
            return GetData<PcbDefinition>("PD/" + itemNr, out success);
        }
        public static List<PcbDefinition> GetCpuHexFile(uint itemNr, uint cpuId, out bool success)
        {
            // Uses the PD route with the CPU id appended, but still parses the answer as
            // PcbDefinition records; GetFirmware takes FileData from these.
            return GetData<PcbDefinition>("PD/" + itemNr + "/" + cpuId, out success);
        }
        public static List<PcbNextSerialnumber> GetPcbNextSerial(uint itemNr, out bool success)
        {
            return GetData<PcbNextSerialnumber>("SN/" + itemNr, out success);
        }
        public static List<FirmwareResult> GetFirmwareResult(uint itemNr, uint serialNr, uint cpuIndex, bool all, out bool success)
        {
            // The flag all chooses between every stored record and only the latest, so CPU 0 of
            // item 1234, serial 56 gives FW/1234/56/0/latest.
            return GetData<FirmwareResult>("FW/" + itemNr + "/" + serialNr + "/" + cpuIndex + "/" + (all ? "all" : "latest"), out success);
        }
        public static List<PcbTestResult> GetPcbTestResult(uint itemNr, uint serialNr, bool all, out bool success)
        {
            return GetData<PcbTestResult>("PT/" + itemNr + "/" + serialNr + "/" + (all ? "all" : "latest"), out success);
        }
        public static List<PcbTestResult> GetPcbTestResultFailed(uint itemNr, out bool success)
        {
            // Failed PCB tests for an item across all serial numbers use the fixed segment
            // allFailed in place of a serial number.
            return GetData<PcbTestResult>("PT/" + itemNr + "/" + "allFailed", out success);
        }
        public static List<PcbTestResult> GetPcbTestResult(uint itemNr, DateTime startTime, DateTime endTime, bool all, out bool success)
        {
            // Both times are written as four-digit year, month, day, then 24-hour hours, minutes
            // and seconds, separated by a space, and are placed between slashes in the route.
            var requestString = string.Format("PT/{0}/{1}/{2}/{3}", itemNr, startTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime.ToString("yyyy-MM-dd HH:mm:ss"), all ? "all" : "latest");
            return GetData<PcbTestResult>( requestString, out success);
        }
        public static List<FirstYieldCount> GetFirstTimeYieldPcb(uint itemNr, DateTime startTime, DateTime endTime, out bool success)
        {
            // Same time-range route as above, but with the last segment group; the answer is
            // parsed as FirstYieldCount records rather than test results.
            var requestString = string.Format("PT/{0}/{1}/{2}/{3}", itemNr, startTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime.ToString("yyyy-MM-dd HH:mm:ss"), "group");
            return GetData<FirstYieldCount>(requestString, out success);
        }
        public static List<FirstYieldCount> GetFirstTimeYieldAssembly(uint itemNr, DateTime startTime, DateTime endTime, out bool success)
        {
            // Counterpart of the PCB yield query, using the AT route for assembly tests.
            var requestString = string.Format("AT/{0}/{1}/{2}/{3}", itemNr, startTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime.ToString("yyyy-MM-dd HH:mm:ss"), "group");
            return GetData<FirstYieldCount>(requestString, out success);
        }
        public static List<AssemblyTestResult> GetAssemblyTestResult(uint itemNr, uint serialNr, bool all, out bool success)
        {
            return GetData<AssemblyTestResult>("AT/" + itemNr + "/" + serialNr + "/" + (all ? "all" : "latest"), out success);
        }
        public static List<ProductLicense> GetMdtLicenses(uint serialNr, bool all, out bool success)
        {
            return GetData<ProductLicense>("MdtLicense/" + serialNr + "/" + (all ? "all" : "latest"), out success);
        }
        /// <summary>
        /// Get data from the server
        /// </summary>
        /// <param name="requestString">request string</param>
        /// <param name="success">request successefull</param>
        /// <returns>the corresponding result</returns>
        static List<T> GetData<T>(string requestString, out bool success) where T : class
        {
            // Set false first so that every early return, including those from the catches, leaves
            // success false; only a parsed non-null list sets it true.
            success = false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}{1}", _url, requestString));
                request.Proxy = null;
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.Method = "GET";

                //...webrequests response
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The body is read before the status check so that a non-OK answer can be
                    // logged with its text.
                    string result = reader.ReadToEnd();
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        LogHandler.Log("GetData {0} responded {1}: {2}", requestString, response.StatusCode, result);
                        return new List<T>();
                    }

                    List<T> resultObject;
                    try
                    {
                        // The server must answer with a JSON array; an object or malformed text
                        // throws and is logged in the inner catch.
                        resultObject = Newtonsoft.Json.JsonConvert.DeserializeObject<List<T>>(result);

                        // A body of JSON null deserializes to null; it is treated as a failure, so
                        // callers never receive a null list.
                        if (resultObject == null)
                        {
                            LogHandler.Log("GetData {0} responded {1}: {2}", requestString, response.StatusCode, result);
                            return new List<T>();
                        }

                        // An empty array still counts as success, which lets callers tell "no
                        // records" apart from a failed request.
                        success = true;
                        return resultObject;
                    }
                    catch (Exception)
                    {
                        LogHandler.Log("GetData {0} responded {1}: {2}", requestString, response.StatusCode, result);
                        return new List<T>();
                    }
                }
            }
            catch (Exception)
            {
                // Network errors and the error statuses that GetResponse raises end here, with the
                // same empty list and success left false.
                LogHandler.Log("GetData {0} failed", requestString);
                return new List<T>();
            }
        }
        #endregion
    }
}
