/*
 * Lets one Serialize method on an IDataSerializable both write and read its fields. The static
 * entry points set writeMode and point dataObject at a new or decoded DataObject, then call the
 * object's Serialize, and each Serialize(key, ...) overload either stores the value under key or
 * loads it back into the argument. Nested serializables are handled by swapping dataObject for a
 * child object, calling the child's Serialize and then restoring the parent. One static instance
 * is reused for every call, so its mode and current object belong to whichever call set them last.
 */
using UnityEngine;

namespace DataSerialize
{
    public class DataSerializer
    {
        #region 主要方法

        /// <summary>
        /// The object currently being written or read; the nested overloads replace it for the
        /// child and restore it before returning.
        /// </summary>
        DataObject dataObject;
        bool writeMode;

        public bool WriteMode { get { return writeMode; } }

        static DataSerializer dataSerializer;
        public static string Serialize(IDataSerializable dataSerializable)
        {
            byte[] bytes = SerializeToByteArray(dataSerializable);
            return DataSerializerUtil.EncodeTo64(bytes);
        }

        public static byte[] SerializeToByteArray(IDataSerializable dataSerializable)
        {
            // The instance is created once and kept; only its mode and current object change
            // between calls.
            if (dataSerializer == null) dataSerializer = new DataSerializer();
            dataSerializer.writeMode = true;
            dataSerializer.dataObject = new DataObject();
            dataSerializable.Serialize(dataSerializer);
            return DataObject.ToBytes(dataSerializer.dataObject);
        }

        public static void Deserialize(IDataSerializable dataSerializable, string encoded)
        {
            byte[] bytes = DataSerializerUtil.DecodeFrom64ToByteArray(encoded);
            DataSerializer.Deserialize(dataSerializable, bytes);
        }

        public static void Deserialize(IDataSerializable dataSerializable, byte[] bytes)
        {
            if (dataSerializer == null) dataSerializer = new DataSerializer();
            dataSerializer.writeMode = false;
            dataSerializer.dataObject = DataObject.FromBytes(bytes);
            dataSerializable.Serialize(dataSerializer);
            // Cleared after a read; after a write the finished tree stays referenced until the
            // next call.
            dataSerializer.dataObject = null;
        }
        #endregion

        #region for normal type
        /// <summary>
        /// On read the current value is passed as the default, so a missing key, or a value stored
        /// with another type, leaves the field unchanged.
        /// </summary>
        public void Serialize(string key, ref int value)
        {
            if (writeMode) dataObject.SetInt(key, value);
            else value = dataObject.GetInt(key, value);
        }
        public void Serialize(string key, ref bool value)
        {
                // Stored as Int 1 or 0; on read any nonzero Int counts as true, so a stored 2
                // reads back as true.
                if (writeMode) dataObject.SetInt(key,  value? 1:0);
                else value = dataObject.GetInt(key, value ? 1 : 0) != 0;
        }
        public void Serialize(string key, ref float value)
        {
            if (writeMode) dataObject.SetFloat(key, value);
            else value = dataObject.GetFloat(key, value);
        }
        public void Serialize(string key, ref string value)
        {
            if (writeMode) dataObject.SetString(key, value);
            else value = dataObject.GetString(key, value);
        }
        public void Serialize(string key, ref int[] value)
        {
            if (writeMode) dataObject.SetIntArray(key, value);
            else value = dataObject.GetIntArray(key, value);
        }
        public void Serialize(string key, ref float[] value)
        {
            if (writeMode) dataObject.SetFloatArray(key, value);
            else value = dataObject.GetFloatArray(key, value);
        }
        public void Serialize(string key, ref string[] value)
        {
            if (writeMode) dataObject.SetStringArray(key, value);
            else value = dataObject.GetStringArray(key, value);
        }
        public void Serialize(string key, ref Vector3 value)
        {
            // Stored as a float array of x, y, z; on read, a missing array or one of any other
            // length keeps the current value.
            if (writeMode) dataObject.SetFloatArray(key, DataSerializerUtil.Serialize(value));
            else value = DataSerializerUtil.DeserializeVector3(dataObject.GetFloatArray(key, null), value);
        }
        public void Serialize(string key, ref Quaternion value)
        {
            if (writeMode) dataObject.SetFloatArray(key, DataSerializerUtil.Serialize(value));
            else value = DataSerializerUtil.DeserializeQuaternion(dataObject.GetFloatArray(key, null), value);
        }
        public void Serialize(string key, Transform trans)
        {
            // Not a ref parameter: reading sets position, scale and rotation on the given
            // Transform itself, and reassigning trans has no effect outside this method.
            if (writeMode) dataObject.SetFloatArray(key, DataSerializerUtil.Serialize(trans));
            else trans = DataSerializerUtil.DeserializeTransform(dataObject.GetFloatArray(key, null), trans);
        }
        /// <summary>
        /// Writing records nothing when data is null. Reading fills the existing instance passed
        /// in; if the key is missing it logs an error and leaves data as it was.
        /// </summary>
        public void Serialize<T>(string key, T data) where T : IDataSerializable
        {
            if (writeMode)
            {
                if (data != null)
                {
                    DataObject oldObj = dataObject;
                    dataObject = new DataObject();
                    data.Serialize(this);
                    oldObj.SetDataObject(key, dataObject);
                    dataObject = oldObj;
                }
            }
            else
            {
                DataObject oldObj = dataObject;
                dataObject = oldObj.GetDataObject(key, null);
                if (dataObject != null)
                {
                    data.Serialize(this);
                }
                else Debug.LogError(key + " 不在编码中！");
                dataObject = oldObj;
            }
        }
        /// <summary>
        /// Reading fills the given elements in place, pairing them with stored elements by index:
        /// with 5 stored and 3 given only the first 3 are read, and with 2 stored and 3 given
        /// data[2] is left alone.
        /// </summary>
        public void Serialize<T>(string key, T[] data) where T : IDataSerializable
        {
            if (writeMode)
            {
                if (data != null)
                {
                    DataObject oldObj = dataObject;
                    DataObject[] dataObjectArray = new DataObject[data.Length];
                    for (int i = 0; i < dataObjectArray.Length; i++)
                    {
                        dataObjectArray[i] = new DataObject();
                        dataObject = dataObjectArray[i];
                        data[i].Serialize(this);
                    }
                    oldObj.SetDataObjectArray(key, dataObjectArray);
                    dataObject = oldObj;
                }
            }
            else
            {
                DataObject oldObj = dataObject;
                DataObject[] dataObjectArray = dataObject.GetDataObjectArray(key, null);
                if (dataObjectArray != null)
                {
                    for (int i = 0; i < dataObjectArray.Length; i++)
                    {
                        dataObject = dataObjectArray[i];
                        if (i < data.Length) data[i].Serialize(this);
                    }
                    dataObject = oldObj;
                }
            }
        }
        /// <summary>
        /// Read only; in write mode it does nothing. It reallocates data when null or of another
        /// length, then creates and reads only the first stored element whose type equals id, at
        /// the same index, and stops; e.g. stored types a, b, b with id b fill only data[1].
        /// </summary>
        public void Serialize<T>(string key, ref T[] data, IDataSerializableFactory factory, string id) where T : IDataSerializable
        {
            if (!writeMode)
            {
                DataObject[] dataObjectArray = dataObject.GetDataObjectArray(key, null);
                if (dataObjectArray != null)
                {
                    DataObject oldObj = dataObject;
                    if (data == null || data.Length != dataObjectArray.Length)
                        data = new T[dataObjectArray.Length];
                    for (int i = 0; i < dataObjectArray.Length; i++)
                    {
                        dataObject = dataObjectArray[i];
                        if (dataObject.type == id)
                        {
                            data[i] = (T)factory.GetInstance(dataObject.type);
                            data[i].Serialize(this);
                            break;
                        }
                    }
                    dataObject = oldObj;
                }
            }
        }
        public void Serialize<T>(string key, ref T[] data, IDataSerializableFactory factory) where T : IDataSerializable
        {
            if (writeMode)
            {
                if (data != null)
                {
                    DataObject oldObj = dataObject;
                    DataObject[] dataObjectArray = new DataObject[data.Length];
                    for (int i = 0; i < dataObjectArray.Length; i++)
                    {
                        dataObjectArray[i] = new DataObject();
                        dataObject = dataObjectArray[i];
                        // Each child records the factory's type name for its element, which the
                        // read path below passes to GetInstance to create an instance of the
                        // matching class.
                        dataObject.type = factory.GetSerializableType(data[i]);
                        data[i].Serialize(this);
                    }
                    oldObj.SetDataObjectArray(key, dataObjectArray);
                    dataObject = oldObj;
                }
            }
            else
            {
                DataObject[] dataObjectArray = dataObject.GetDataObjectArray(key, null);
                if (dataObjectArray != null)
                {
                    DataObject oldObj = dataObject;
                    if (data == null || data.Length != dataObjectArray.Length)
                        data = new T[dataObjectArray.Length];
                    // Every element is a new instance from the factory, replacing whatever data
                    // held; unlike the overload without a factory, nothing is filled in place.
                    for (int i = 0; i < dataObjectArray.Length; i++)
                    {
                        dataObject = dataObjectArray[i];
                        data[i] = (T)factory.GetInstance(dataObject.type);
                        data[i].Serialize(this);
                    }
                    dataObject = oldObj;
                }
            }
        }
        #endregion
    }
}
