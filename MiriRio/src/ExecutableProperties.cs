/*
 * Reads a fixed header from a firmware image and exposes its fields. The constructor reads six
 * little-endian values starting 0x1000 bytes past the image's lowest address and stores each one
 * boxed as Int64; the properties unbox them by key.
 */
using System;
using System.Collections.Generic;

namespace MiriRio
{
    [ClassName("ExecutableProperties")]
    public class ExecutableProperties
    {
        private Dictionary<string, Object> _properties = new Dictionary<string, Object>();

        public Int64 Start { get { return (Int64)_properties["Start"]; } }
        public Int64 Size { get { return (Int64)_properties["Size"]; } }
        public Int64 OrgId { get { return (Int64)_properties["OrgId"]; } }
        public Int64 ProductId { get { return (Int64)_properties["ProductId"]; } }
        public Int64 Version { get { return (Int64)_properties["Version"]; } }
        public Int64 Reserved { get { return (Int64)_properties["Reserved"]; } }
        public MemorySector ExecutableBounds { get { return new MemorySector(Start, Size, 4); } }

        /// <summary>
        /// Example: an image whose bounds start at 0x8080000 has its header at 0x8081000. Start and
        /// Size are 4-byte values there, followed by OrgId, ProductId, Version and Reserved as
        /// 2-byte values. Any read failure is rethrown as ExecutableException, with the original
        /// exception as the inner one.
        /// </summary>
        public ExecutableProperties(MemoryChunkList data)
        {
            MemoryRange bounds = data.Bounds;
            try
            {
                Int64 startAdresss = bounds.Address + 0x1000;
                // The explicit Int64 casts matter: the getters unbox with (Int64), which throws
                // InvalidCastException unless the boxed value is exactly Int64.
                _properties["Start"] = (Int64)data.Read(startAdresss, 4, Endian.LittleEndian);
                _properties["Size"] = (Int64)data.Read(startAdresss + 4, 4, Endian.LittleEndian);
                _properties["OrgId"] = (Int64)data.Read(startAdresss + 8, 2, Endian.LittleEndian);
                _properties["ProductId"] = (Int64)data.Read(startAdresss + 10, 2, Endian.LittleEndian);
                _properties["Version"] = (Int64)data.Read(startAdresss + 12, 2, Endian.LittleEndian);
                _properties["Reserved"] = (Int64)data.Read(startAdresss + 14, 2, Endian.LittleEndian);
            }
            catch (Exception ex)
            {
                var message = "Can not find required executable to construct executable";
                LogHandler.Log(message);
                throw new ExecutableException(message, ex);
            }
        }

        public Dictionary<string, Object>.Enumerator GetProperties()
        {
            return _properties.GetEnumerator();
        }
    }
}
