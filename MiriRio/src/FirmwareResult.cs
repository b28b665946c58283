/*
 * Holds one firmware-programming record (item and serial numbers, CPU id, file, user, machine and
 * time), writes it as indented JSON, loads it back, and sends it to a database. Time is restamped
 * on every Write and Save, so the stored time is that of the last persist. Save keeps retrying
 * until the database send succeeds.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MiriRio
{
	[Serializable]
	[XmlRoot("FirmwareResult")]
	public class FirmwareResult
	{
		public uint ItemNr { get; set; }
		public uint SerialNr { get; set; }
		public uint CpuId { get; set; }
		public string File { get; set; }
		public string UserName { get; set; }
		public string PcName { get; set; }
		public string Time { get; set; }


		public FirmwareResult()
		{
			ItemNr = 0;
			SerialNr = 0;
			CpuId = 1;
			File = string.Empty;
			UserName = Environment.UserName;
			PcName = Environment.MachineName;
			Time = DateTimeMethods.Now;
		}
		public FirmwareResult(uint itemNr, uint serialNr, uint cpuId, string file)
		{
			ItemNr = itemNr;
			SerialNr = serialNr;
			CpuId = cpuId;
			File = file;
			UserName = Environment.UserName;
			PcName = Environment.MachineName;
			Time = DateTimeMethods.Now;
		}

		public void Read(string path)
		{
			try
			{
				string jFileText = path.FileReadText();
				// If the text is empty, f is null and the first copy throws, so on any failure no
				// property changes and the error is only logged.
				FirmwareResult f = (FirmwareResult)JsonConvert.DeserializeObject(jFileText, typeof(FirmwareResult));

				ItemNr = f.ItemNr;
				SerialNr = f.SerialNr;
				CpuId = f.CpuId;
				File = f.File;
				UserName = f.UserName;
				PcName = f.PcName;
				Time = f.Time;
			}
			catch (Exception)
			{
				LogHandler.Log("Could not read {0}", path);
			}
		}
		public void Write(string path)
		{
			Time = DateTimeMethods.Now;
			var serializer = new JsonSerializer();
			// Null properties, such as a null File, are left out of the file rather than written
			// as null.
			serializer.NullValueHandling = NullValueHandling.Ignore;
			serializer.Formatting = Formatting.Indented;
			serializer.Converters.Add(new JavaScriptDateTimeConverter());

			using (var sw = new StreamWriter(path, false))
			using (JsonWriter writer = new JsonTextWriter(sw))
			{
				serializer.Serialize(writer, this);
			}
		}
		public void Save(Action noConnection)
		{
			Time = DateTimeMethods.Now;
			// The loop has no limit: the callback runs once per failed send, and the loop ends
			// only when a send returns true.
			while (!DatabaseHandler.SendFirmwareResult(this))
			{
				noConnection.Execute();
			}
		}

		public static bool HasBeenProgrammedBefore(uint itemNr, uint serialNr, out bool success)
		{
			var firmwareResults = DatabaseHandler.GetFirmwareResult(itemNr, serialNr, 1, true, out success);
			// A failed query also returns false, so callers must check success before reading
			// false as never programmed.
			if(!success)
			{
				success = false;
				return false;
			}
			return firmwareResults.Count > 0;
		}

		public override string ToString()
		{
			return JsonConvert.SerializeObject(this);
		}
	}
}
