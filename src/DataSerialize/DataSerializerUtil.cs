/*
 * Converts Vector3, Quaternion and Transform values to flat float arrays and back, and wraps
 * base64 for the byte form. Read helpers keep the given default unless the array has the expected
 * length. Transform helpers write onto existing Transform objects instead of creating them.
 */
using UnityEngine;

namespace DataSerialize
{
    class DataSerializerUtil
    {
        /// <summary>
        /// A Transform takes ten floats: local position at 0 to 2, local scale at 3 to 5, and local
        /// rotation x, y, z, w at 6 to 9.
        /// </summary>
        private const int DataAmount_Transform = 10;

        public static float[] Serialize(Vector3 value)
        {
            return new float[] { value.x, value.y, value.z };
        }

        public static Vector3 DeserializeVector3(float[] value, Vector3 defaultValue)
        {
            Vector3 vec = defaultValue;
            if (value != null && value.Length == 3)
            {
                vec = new Vector3(value[0], value[1], value[2]);
            }
            return vec;
        }

        public static float[] Serialize(Quaternion value)
        {
            return new float[] { value.x, value.y, value.z, value.w };
        }

        public static Quaternion DeserializeQuaternion(float[] value, Quaternion defaultValue)
        {
            Quaternion q = defaultValue;
            // q is a struct copy of defaultValue, so the caller's value changes only through the
            // return value.
            if (value != null && value.Length == 4)
            {
                q.x = value[0];
                q.y = value[1];
                q.z = value[2];
                q.w = value[3];
            }
            return q;
        }

        public static float[] Serialize(Transform trans)
        {
            // A null Transform yields ten zeros, which read back as zero position, zero scale and
            // a zero quaternion.
            float[] data = new float[DataAmount_Transform];
            if (trans != null)
            {
                data[0] = trans.localPosition.x;
                data[1] = trans.localPosition.y;
                data[2] = trans.localPosition.z;

                data[3] = trans.localScale.x;
                data[4] = trans.localScale.y;
                data[5] = trans.localScale.z;

                data[6] = trans.localRotation.x;
                data[7] = trans.localRotation.y;
                data[8] = trans.localRotation.z;
                data[9] = trans.localRotation.w;
            }
            return data;
        }

        /// <summary>
        /// Writes onto defaultValue in place and returns that same object; an array of the wrong
        /// length leaves it untouched.
        /// </summary>
        public static Transform DeserializeTransform(float[] data, Transform defaultValue)
        {
            Transform t = defaultValue;
            if (data != null && data.Length == DataAmount_Transform)
            {
                t.localPosition = new Vector3(data[0], data[1], data[2]);
                t.localScale = new Vector3(data[3], data[4], data[5]);
                t.localRotation = new Quaternion(data[6], data[7], data[8], data[9]);
            }
            return t;
        }

        /// <summary>
        /// Blocks of ten are laid out one after another, so element i starts at i * 10; three
        /// transforms give 30 floats, with the third starting at 20. A null element leaves its
        /// block as zeros.
        /// </summary>
        public static float[] Serialize(Transform[] transArray)
        {
            int length = transArray.Length * DataAmount_Transform;
            float[] data = new float[length];
            Transform trans;
            int index = 0;
            for (int i = 0; i < transArray.Length; i++)
            {
                trans = transArray[i];
                index = i * DataAmount_Transform;
                if (trans != null)
                {
                    data[index + 0] = trans.localPosition.x;
                    data[index + 1] = trans.localPosition.y;
                    data[index + 2] = trans.localPosition.z;

                    data[index + 3] = trans.localScale.x;
                    data[index + 4] = trans.localScale.y;
                    data[index + 5] = trans.localScale.z;

                    data[index + 6] = trans.localRotation.x;
                    data[index + 7] = trans.localRotation.y;
                    data[index + 8] = trans.localRotation.z;
                    data[index + 9] = trans.localRotation.w;
                }
            }
            return data;
        }

        public static Transform[] DeserializeTransformArray(float[] data, Transform[] defaultValue)
        {
            Transform[] transArray = defaultValue;
            // Any multiple of ten is accepted, and the array is resized to match: 30 floats with 2
            // given transforms resize to 3, and the new slot is null, so it is skipped. A resize
            // makes a new array, so callers must use the returned one.
            if (data != null && data.Length % DataAmount_Transform == 0)
            {
                int count = data.Length / DataAmount_Transform;
                if (transArray.Length != count) System.Array.Resize(ref transArray, count);
                int index = 0;
                Transform t;
                for (int i = 0; i < count; i++)
                {
                    index = i * DataAmount_Transform;
                    t = transArray[i];
                    if (t == null) continue;

                    transArray[i].localPosition = new Vector3(data[index + 0], data[index + 1], data[index + 2]);
                    transArray[i].localScale = new Vector3(data[index + 3], data[index + 4], data[index + 5]);
                    transArray[i].localRotation = new Quaternion(data[index + 6], data[index + 7], data[index + 8], data[index + 9]);
                }
            }
            return transArray;
        }

        public static string EncodeTo64(byte[] toEncode)
        {
            return System.Convert.ToBase64String(toEncode);
        }

        public static byte[] DecodeFrom64ToByteArray(string encodedData)
        {
            // Convert.FromBase64String throws FormatException when the input is not valid base64.
            return System.Convert.FromBase64String(encodedData);
        }
    }
}
