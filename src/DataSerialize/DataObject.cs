/*
 * Holds a flat list of keyed, typed values that can nest further DataObjects, and turns a whole
 * tree of them into bytes and back. Setters append an entry, and getters return the first entry
 * whose key and type both match. ToBytes first walks the tree with RecordKeys to collect every
 * type name, key and string into a string table, writes that table, then writes the tree with each
 * string replaced by its Int16 index in the table. FromBytes reads the table back into the same
 * static list and rebuilds the tree through the setters. Both directions therefore depend on the
 * static tables being filled before any object is written or read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DataSerialize
{
    /// <summary>
    /// A key may appear more than once and with any type; getters compare both key and type, so
    /// GetFloat on a key stored as Int returns the default.
    /// </summary>
    public class DataObject
    {
        /// <summary>
        /// Always written as a string index; null is written as the empty string. The factory-based
        /// array methods store a type name here.
        /// </summary>
        public string type = "default";
        /// <summary>
        /// Entries stay in insertion order, the binary form writes them in that order, and a read
        /// rebuilds them in the same order.
        /// </summary>
        private List<DataValue> data = new List<DataValue>(8);

        /// <summary>
        /// Returns the first entry whose key is equal under string ==, so the earliest of duplicate
        /// keys wins; on a miss, value is the zero struct with a null key.
        /// </summary>
        private bool FindValue(string key, out DataValue value)
        {
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].key == key)
                {
                    value = data[i];
                    return true;
                }
            }
            value = default(DataValue);
            return false;
        }

        /// <summary>
        /// Always appends, even for a key already present; the duplicate scan only feeds a log
        /// message, and it runs only while the application is not in play mode.
        /// </summary>
        private void AddValue(DataValue value)
        {
            DataValue dataValue;
            if (!UnityEngine.Application.isPlaying && FindValue(value.key, out dataValue))
                UnityEngine.Debug.Log("变量名重复：" + value.key);
            data.Add(value);
        }

        public int GetInt(string key, int defaultValue)
        {
            DataValue value;
            // A missing key and a key stored with another type both give defaultValue; e.g. after
            // SetInt("hp", 5), GetInt("hp", 0) returns 5 but GetFloat("hp", 1f) returns 1f.
            if (FindValue(key, out value) && value.type == DataType.Int)
                return value.iValue;
            return defaultValue;
        }
        public void SetInt(string key, int value)
        {
            AddValue(new DataValue(key, value));
        }
        public float GetFloat(string key, float defaultValue)
        {
            DataValue value;
            if (FindValue(key, out value) && value.type == DataType.Float)
                return value.fValue;
            return defaultValue;
        }
        public void SetFloat(string key, float value)
        {
            AddValue(new DataValue(key, value));
        }
        public string GetString(string key, string defaultValue)
        {
            DataValue value;
            // The stored string is null if SetString was given null; ToBytes drops such an entry,
            // so after a round trip the same call returns defaultValue instead.
            if (FindValue(key, out value) && value.type == DataType.String)
                return (string)value.oValue;
            return defaultValue;
        }
        public void SetString(string key, string value)
        {
            AddValue(new DataValue(key, DataType.String, value));
        }
        public int[] GetIntArray(string key, int[] defaultValue)
        {
            DataValue value;
            // Returns the stored array itself, so changes made to it show in this object.
            if (FindValue(key, out value) && value.type == DataType.IntArray)
                return (int[])value.oValue;
            return defaultValue;
        }
        public void SetIntArray(string key, int[] value)
        {
            AddValue(new DataValue(key, DataType.IntArray, value));
        }
        public float[] GetFloatArray(string key, float[] defaultValue)
        {
            DataValue value;
            if (FindValue(key, out value) && value.type == DataType.FloatArray)
                return (float[])value.oValue;
            return defaultValue;
        }
        public void SetFloatArray(string key, float[] value)
        {
            AddValue(new DataValue(key, DataType.FloatArray, value));
        }
        public string[] GetStringArray(string key, string[] defaultValue)
        {
            DataValue value;
            if (FindValue(key, out value) && value.type == DataType.StringArray)
                return (string[])value.oValue;
            return defaultValue;
        }
        public void SetStringArray(string key, string[] value)
        {
            AddValue(new DataValue(key, DataType.StringArray, value));
        }
        public DataObject GetDataObject(string key, DataObject defaultValue)
        {
            DataValue value;
            // Nested objects are held by reference; the same instance set under two keys is
            // written twice, once per key, and reads back as two separate objects.
            if (FindValue(key, out value) && value.type == DataType.Object)
                return (DataObject)value.oValue;
            return defaultValue;
        }
        public void SetDataObject(string key, DataObject value)
        {
            AddValue(new DataValue(key, DataType.Object, value));
        }
        public DataObject[] GetDataObjectArray(string key, DataObject[] defaultValue)
        {
            DataValue value;
            if (FindValue(key, out value) && value.type == DataType.ObjectArray)
                return (DataObject[])value.oValue;
            return defaultValue;
        }
        public void SetDataObjectArray(string key, DataObject[] value)
        {
            AddValue(new DataValue(key, DataType.ObjectArray, value));
        }

        /// <summary>
        /// Written as the first Int32 of every byte array; FromBytes reads it into a local and goes
        /// on whatever its value.
        /// </summary>
        static int VERSION = 1;
        /// <summary>
        /// Maps each distinct string to its index during ToBytes; ToBytes(BinaryWriter) looks every
        /// type name, key and string value up here, so RecordKeys must have added it first or the
        /// lookup throws KeyNotFoundException.
        /// </summary>
        static Dictionary<string, int> writeStringTable = new Dictionary<string, int>(512);
        /// <summary>
        /// Index-ordered list of the same strings: during ToBytes it is the table written to the
        /// stream, and during FromBytes it is the table ReadStringFromBR indexes into. Both tables
        /// are static and shared by every call.
        /// </summary>
        static List<string> readStringTable = new List<string>(512);

        public static byte[] ToBytes(DataObject dataObject)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            // Both tables are cleared before and after, so indices start at 0 for each call and no
            // strings carry over from a previous one.
            writeStringTable.Clear();
            readStringTable.Clear();
            RecordKeys(dataObject);

            // Header layout: Int32 version, Int32 string count, then each string as
            // BinaryWriter.Write(string) writes it, a length prefix followed by its UTF-8 bytes.
            bw.Write(VERSION);
            bw.Write(readStringTable.Count);
            for (int i = 0; i < readStringTable.Count; i++)
            {
                bw.Write(readStringTable[i]);
            }

            // The root object follows directly after the table; nested objects are written inline
            // inside it with no length prefix, and each ends with its own EndOfObject tag.
            dataObject.ToBytes(bw);
            
            writeStringTable.Clear();
            readStringTable.Clear();
            ms.Flush();
            bw.Flush();

            return ms.ToArray();
        }

        /// <summary>
        /// Must visit exactly the strings that ToBytes(BinaryWriter) will look up, with the same
        /// null substitutions: a null type name or string array element becomes the empty string,
        /// and a null object array element becomes a new DataObject whose type "default" is
        /// recorded. E.g. an object of type "default" with SetInt("hp", 5) and SetString("name",
        /// "hp") gives default=0, hp=1, name=2, and the value "hp" reuses index 1.
        /// </summary>
        private static void RecordKeys(DataObject dataObject)
        {
            if (dataObject == null)
                return;
            AddKey(dataObject.type ?? "");
            for (int i = 0; i < dataObject.data.Count; i++)
            {
                // The key is added before the null check, so keys of entries that ToBytes later
                // skips still take a table slot.
                AddKey(dataObject.data[i].key);
                // Int and Float entries also stop here, because their constructors leave oValue
                // null; only their key is recorded.
                if (dataObject.data[i].oValue == null)
                    continue;
                if (dataObject.data[i].type == DataType.String)
                {
                    AddKey((string)dataObject.data[i].oValue);
                    continue;
                }

                if (dataObject.data[i].type == DataType.StringArray)
                {
                    string[] stringArray = (string[])dataObject.data[i].oValue;
                    for (int i2 = 0; i2 < stringArray.Length; i2++)
                    {
                        AddKey(stringArray[i2] ?? "");
                    }
                    continue;
                }

                if (dataObject.data[i].type == DataType.Object)
                {
                    RecordKeys((DataObject)dataObject.data[i].oValue);
                    continue;
                }

                if (dataObject.data[i].type == DataType.ObjectArray)
                {
                    DataObject[] array = (DataObject[])dataObject.data[i].oValue;
                    for (int j = 0; j < array.Length; j++)
                    {
                        RecordKeys(array[j] ?? new DataObject());
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// Indices follow first appearance in the depth-first walk; a repeated string keeps its
        /// first index, and a null string is ignored.
        /// </summary>
        private static void AddKey(string key)
        {
            if (key == null)
                return;
            if (!writeStringTable.ContainsKey(key))
            {
                writeStringTable.Add(key, readStringTable.Count);
                readStringTable.Add(key);
            }
        }

        /// <summary>
        /// Each object is written as an Int16 type-name index, then one record per entry (Int16
        /// type tag, Int16 key index, payload), then the Int16 EndOfObject tag. Entries whose
        /// oValue is null are left out. With the table default=0, hp=1, name=2, SetInt("hp", 5) is
        /// written as 0, 1 and Int32 5, and SetString("name", "hp") as 2, 2, 1.
        /// </summary>
        private void ToBytes(BinaryWriter bw)
        {
            // Indices are cast to Int16 here, and ReadStringFromBR reads them back as Int16.
            bw.Write((Int16)writeStringTable[type ?? ""]);

            for (int i = 0; i < this.data.Count; i++)
            {
                DataValue data = this.data[i];

                switch(data.type)
                {
                    case DataType.Int:
                        {
                            bw.Write((Int16)data.type);
                            bw.Write((Int16)writeStringTable[data.key]);
                            bw.Write(data.iValue);
                        }
                        break;
                    case DataType.Float:
                        {
                            bw.Write((Int16)data.type);
                            bw.Write((Int16)writeStringTable[data.key]);
                            bw.Write(data.fValue);
                        }
                        break;
                    case DataType.String:
                        {
                            if (data.oValue != null) {
                                bw.Write((Int16)data.type);
                                bw.Write((Int16)writeStringTable[data.key]);
                                bw.Write((Int16)writeStringTable[(string)data.oValue]);
                            }
                        }
                        break;
                    case DataType.Object:
                        {
                            if (data.oValue != null) {
                                bw.Write((Int16)data.type);
                                bw.Write((Int16)writeStringTable[data.key]);
                                ((DataObject)data.oValue).ToBytes(bw);
                            }
                        }
                        break;
                    case DataType.IntArray:
                        {
                            if (data.oValue != null) {
                                bw.Write((Int16)data.type);
                                bw.Write((Int16)writeStringTable[data.key]);
                                int[] intArray = (int[])data.oValue;
                                // An array is an Int32 length followed by its elements. String
                                // arrays store one Int16 index per element, a null element as the
                                // empty string; a null object element is written as an empty object.
                                bw.Write(intArray.Length);
                                for (int i2 = 0; i2 < intArray.Length; i2++) bw.Write(intArray[i2]);
                            }
                        }
                        break;
                    case DataType.FloatArray:
                        {
                            if (data.oValue != null) {
                                bw.Write((Int16)data.type);
                                bw.Write((Int16)writeStringTable[data.key]);
                                float[] floatArray = (float[])data.oValue;
                                bw.Write(floatArray.Length);
                                for (int i2 = 0; i2 < floatArray.Length; i2++) bw.Write(floatArray[i2]);
                            }
                        }
                        break;
                    case DataType.StringArray:
                        {
                            if (data.oValue != null) {
                                bw.Write((Int16)data.type);
                                bw.Write((Int16)writeStringTable[data.key]);
                                string[] stringArray = (string[])data.oValue;
                                bw.Write(stringArray.Length);
                                for (int i2 = 0; i2 < stringArray.Length; i2++) bw.Write((Int16)writeStringTable[stringArray[i2] ?? ""]);
                            }
                        }
                        break;
                    case DataType.ObjectArray:
                        {
                            if (data.oValue != null) {
                                bw.Write((Int16)data.type);
                                bw.Write((Int16)writeStringTable[data.key]);
                                DataObject[] objArray = (DataObject[])data.oValue;
                                bw.Write(objArray.Length);
                                // Elements follow one another inline, and the reader finds where
                                // each one ends only by its EndOfObject tag.
                                for (int i2 = 0; i2 < objArray.Length; i2++) (objArray[i2] ?? new DataObject()).ToBytes(bw);
                            }
                        }
                        break;
                }
            }
            // Written even for an object with no entries, so the smallest object takes four bytes:
            // its type index and this tag.
            bw.Write((Int16)DataType.EndOfObject);
        }

        /// <summary>
        /// Fills the static string table from the header; the table stays filled after this returns
        /// until the next ToBytes or FromBytes clears it.
        /// </summary>
        public static DataObject FromBytes(byte[] bytes)
        {
            MemoryStream ms = new MemoryStream(bytes);

            BinaryReader br = new BinaryReader(ms);
            int version = br.ReadInt32();
            readStringTable.Clear();
            // Each string takes at least one byte for its length prefix, so e.g. a count of 50
            // with only 20 bytes left throws before any string is read.
            int count = ReadCount(br, 1);
            for (int i = 0; i < count; i++)
                readStringTable.Add(br.ReadString());

            return FromBytes(br);
        }

        /// <summary>
        /// Rebuilds one object through the public setters, so entries come back in stored order and
        /// duplicates are logged as when they were first created. A tag the switch does not handle
        /// reads nothing more, and the loop moves on to the next tag; only EndOfObject stops it,
        /// and reading past the end of the stream throws EndOfStreamException.
        /// </summary>
        private static DataObject FromBytes(BinaryReader br)
        {
            DataObject dataObject = new DataObject();
            dataObject.type = ReadStringFromBR(br);
            DataType type;
            do
            {
                type = (DataType)br.ReadInt16();
                switch (type)
                {
                    case DataType.Int:
                        {
                            string key = ReadStringFromBR(br);
                            dataObject.SetInt(key, br.ReadInt32());
                        }
                        break;
                    case DataType.Float:
                        {
                            string key = ReadStringFromBR(br);
                            dataObject.SetFloat(key, br.ReadSingle());
                        }
                        break;
                    case DataType.String:
                        {
                            string key = ReadStringFromBR(br);
                            dataObject.SetString(key, ReadStringFromBR(br));
                        }
                        break;
                    case DataType.Object:
                        {
                            string key = ReadStringFromBR(br);
                            // Recurses; the nested call consumes the child's type index, its
                            // entries and its EndOfObject tag, leaving the stream at this object's
                            // next tag.
                            dataObject.SetDataObject(key, FromBytes(br));
                        }
                        break;
                    case DataType.IntArray:
                        {
                            string key = ReadStringFromBR(br);
                            // Each int needs four bytes, so e.g. a count of 1000 with 100 bytes
                            // left gives 4000 > 100 and throws instead of allocating the array.
                            int count = ReadCount(br, 4);
                            int[] intArray = new int[count];
                            for (int i = 0; i < intArray.Length; i++)
                                intArray[i] = br.ReadInt32();
                            dataObject.SetIntArray(key, intArray);
                        }
                        break;
                    case DataType.FloatArray:
                        {
                            string key = ReadStringFromBR(br);
                            int count = ReadCount(br, 4);
                            float[] floatArray = new float[count];
                            for (int i = 0; i < count; i++)
                                floatArray[i] = br.ReadSingle();
                            dataObject.SetFloatArray(key, floatArray);
                        }
                        break;
                    case DataType.StringArray:
                        {
                            string key = ReadStringFromBR(br);
                            // Each element is an Int16 index, two bytes.
                            int count = ReadCount(br, 2);
                            string[] stringArray = new string[count];
                            for (int i = 0; i < count; i++)
                                stringArray[i] = ReadStringFromBR(br);
                            dataObject.SetStringArray(key, stringArray);
                        }
                        break;
                    case DataType.ObjectArray:
                        {
                            string key = ReadStringFromBR(br);
                            // Two bytes per element is the lower bound used here for a nested
                            // object.
                            int count = ReadCount(br, 2);
                            DataObject[] objArray = new DataObject[count];
                            for (int i = 0; i < count; i++)
                                objArray[i] = FromBytes(br);
                            dataObject.SetDataObjectArray(key, objArray);
                        }
                        break;
                }
            } while (type != DataType.EndOfObject);
            return dataObject;
        }

        /// <summary>
        /// The index is a signed Int16, so values from -32768 to 32767 can arrive; any value
        /// outside the current table throws InvalidDataException instead of an index error.
        /// </summary>
        private static string ReadStringFromBR(BinaryReader br)
        {
            int index = br.ReadInt16();
            if (index < 0 || index >= readStringTable.Count)
                throw new InvalidDataException("String index out of range: " + index);
            return readStringTable[index];
        }

        /// <summary>
        /// Compares count, times the smallest size one element can take, with the bytes left in the
        /// stream; the product is computed as long, so a large count cannot overflow. A negative
        /// count throws as well.
        /// </summary>
        private static int ReadCount(BinaryReader br, int minElementSize)
        {
            int count = br.ReadInt32();
            long remaining = br.BaseStream.Length - br.BaseStream.Position;
            if (count < 0 || (long)count * minElementSize > remaining)
                throw new InvalidDataException("Element count out of range: " + count);
            return count;
        }

        /// <summary>
        /// One entry: the payload is in iValue for Int, in fValue for Float and in oValue for every
        /// other type, with the unused fields zeroed.
        /// </summary>
        private struct DataValue
        {
            public string key;
            public DataType type;
            public float fValue;
            public int iValue;
            public object oValue;

            public DataValue(string key, float value)
            {
                this.key = key;
                type = DataType.Float;
                fValue = value;
                iValue = 0;
                oValue = null;
            }
            public DataValue(string key, int value)
            {
                this.key = key;
                type = DataType.Int;
                fValue = 0;
                iValue = value;
                oValue = null;
            }
            public DataValue(string key, DataType type, object value)
            {
                this.key = key;
                this.type = type;
                fValue = 0;
                iValue = 0;
                oValue = value;
            }

        }

        /// <summary>
        /// Member values are written as Int16 tags, so renumbering or reordering them changes the
        /// byte format and breaks reading of data written before.
        /// </summary>
        private enum DataType
        {
            Int, Float, String, Object, IntArray, FloatArray, StringArray, ObjectArray, 
            Null = 998, EndOfObject = 999}
    }
}
