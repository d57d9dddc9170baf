/*
 * A MonoBehaviour that round-trips its name, position and rotation through DataSerializer as a
 * base64 string kept in Encoded, using two context-menu commands.
 */
using UnityEngine;
using DataSerialize;

public class TargetClass : MonoBehaviour, DataSerialize.IDataSerializable
{
    public string name = "TargetClass";

    public UnityEngine.Vector3 position = new Vector3(1, 2, 3);

    public Quaternion rotation;
    
    public string Encoded;

    /// <summary>
	/// 需要序列化的内容都放在这里，写入和读取都调用此方法。
	/// </summary>
	/// <param name="dataSerializer"></param>
    public void Serialize(DataSerialize.DataSerializer dataSerializer)
    {
        // The same keys serve writing and reading; a key missing from Encoded leaves its field at
        // the current value.
        dataSerializer.Serialize("name", ref name);
        dataSerializer.Serialize("position", ref position);
        dataSerializer.Serialize("rotation", ref rotation);
    }

    [ContextMenu("Serialize")]
    public void SerializeTest()
    {
        Encoded = DataSerializer.Serialize(this);
    }

    [ContextMenu("Deserialize")]
    public void DeserializeTest()
    {
        DataSerializer.Deserialize(this, Encoded);
    }
}
