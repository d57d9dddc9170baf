/*
 * Checks round trips through DataSerializer, DataObject and the TargetClass context-menu commands.
 * Small IDataSerializable classes each name their fields with string keys, are written to bytes or
 * Base64, and are read back into fresh or pre-filled instances. Many tests start from a filled
 * object and feed it hand-built or mismatched data, to show which fields a read replaces and which
 * it leaves. Console.Error is swapped in one test to capture what Debug.LogError writes.
 */
using System;
using System.IO;
using DataSerialize;
using UnityEngine;
using Xunit;

/// <summary>
/// One class, so the tests run one at a time: DataSerializer and DataObject share static state.
/// </summary>
public class DataSerializeTests
{
    class Sample : IDataSerializable
    {
        public int i;
        public bool b;
        public float f;
        public string s;
        public int[] ints;
        public float[] floats;
        public string[] strings;
        public Vector3 v;
        public Quaternion q;
        /// <summary>
        /// Passed to Serialize without ref, so it must already exist; the test of Base64 round
        /// trips expects this instance to be filled in place.
        /// </summary>
        public Transform t = new Transform();

        public void Serialize(DataSerializer dataSerializer)
        {
            dataSerializer.Serialize("i", ref i);
            dataSerializer.Serialize("b", ref b);
            dataSerializer.Serialize("f", ref f);
            dataSerializer.Serialize("s", ref s);
            dataSerializer.Serialize("ints", ref ints);
            dataSerializer.Serialize("floats", ref floats);
            dataSerializer.Serialize("strings", ref strings);
            dataSerializer.Serialize("v", ref v);
            dataSerializer.Serialize("q", ref q);
            // Covers every member kind the serializer offers for one object: scalars, arrays,
            // Unity structs and a Transform.
            dataSerializer.Serialize("t", t);
        }
    }

    class Leaf : IDataSerializable
    {
        public int n;

        public void Serialize(DataSerializer dataSerializer)
        {
            dataSerializer.Serialize("n", ref n);
        }
    }

    class Word : IDataSerializable
    {
        public string text;

        public void Serialize(DataSerializer dataSerializer)
        {
            dataSerializer.Serialize("text", ref text);
        }
    }

    class Parent : IDataSerializable
    {
        /// <summary>
        /// Created up front because Serialize("child", child) passes no ref and a read can only
        /// fill an existing instance.
        /// </summary>
        public Leaf child = new Leaf();
        public Leaf[] children;

        public void Serialize(DataSerializer dataSerializer)
        {
            dataSerializer.Serialize("child", child);
            dataSerializer.Serialize("children", children);
        }
    }

    /// <summary>
    /// The two methods must agree: GetSerializableType writes the name and GetInstance turns it
    /// back into an object. Any name other than "Leaf" yields a Word.
    /// </summary>
    class Factory : IDataSerializableFactory
    {
        public IDataSerializable GetInstance(string type)
        {
            if (type == "Leaf") return new Leaf();
            return new Word();
        }

        public string GetSerializableType(IDataSerializable dataSerializable)
        {
            return dataSerializable is Leaf ? "Leaf" : "Word";
        }
    }

    class Mixed : IDataSerializable
    {
        public IDataSerializable[] items;
        public string id;

        public void Serialize(DataSerializer dataSerializer)
        {
            // A null id uses the overload without one; a set id makes the read rebuild only items
            // stored under that type name.
            if (id == null) dataSerializer.Serialize("items", ref items, new Factory());
            else dataSerializer.Serialize("items", ref items, new Factory(), id);
        }
    }

    /// <summary>
    /// Each value is exact in binary floating point, so equality assertions hold after text and
    /// byte round trips.
    /// </summary>
    static TargetClass Target()
    {
        TargetClass target = new TargetClass();
        target.name = "Cube";
        target.position = new Vector3(1.5f, -2, 3);
        target.rotation = new Quaternion(0, 0.5f, 0, 0.75f);
        return target;
    }

    static void AssertSample(Sample expected, Sample actual)
    {
        Assert.Equal(expected.i, actual.i);
        Assert.Equal(expected.b, actual.b);
        Assert.Equal(expected.f, actual.f);
        Assert.Equal(expected.s, actual.s);
        Assert.Equal(expected.ints, actual.ints);
        Assert.Equal(expected.floats, actual.floats);
        Assert.Equal(expected.strings, actual.strings);
        Assert.Equal(expected.v, actual.v);
        Assert.Equal(expected.q, actual.q);
        Assert.Equal(expected.t.localPosition, actual.t.localPosition);
        Assert.Equal(expected.t.localScale, actual.t.localScale);
        Assert.Equal(expected.t.localRotation, actual.t.localRotation);
    }

    /// <summary>
    /// Builds a new object on each call, so expected and actual never share arrays or the
    /// Transform.
    /// </summary>
    static Sample Filled()
    {
        Sample sample = new Sample();
        sample.i = 7;
        sample.b = true;
        sample.f = 2.5f;
        sample.s = "text";
        sample.ints = new int[] { 1, -2 };
        sample.floats = new float[] { 0.5f };
        sample.strings = new string[] { "a", "text" };
        sample.v = new Vector3(1, 2, 3);
        sample.q = new Quaternion(0.1f, 0.2f, 0.3f, 0.4f);
        sample.t.localPosition = new Vector3(4, 5, 6);
        sample.t.localScale = new Vector3(2, 2, 2);
        sample.t.localRotation = new Quaternion(0, 1, 0, 0);
        return sample;
    }

    [Fact]
    public void SerializeCommandPutsNamePositionAndRotationIntoEncoded()
    {
        TargetClass target = Target();
        target.SerializeTest();

        // Encoded is Base64 of the DataObject bytes; the position and rotation come back as float
        // arrays of 3 and 4 values.
        DataObject stored = DataObject.FromBytes(Convert.FromBase64String(target.Encoded));
        Assert.Equal("Cube", stored.GetString("name", null));
        Assert.Equal(new float[] { 1.5f, -2, 3 }, stored.GetFloatArray("position", null));
        Assert.Equal(new float[] { 0, 0.5f, 0, 0.75f }, stored.GetFloatArray("rotation", null));
    }

    [Fact]
    public void DeserializeCommandRestoresFromEncoded()
    {
        TargetClass source = Target();
        source.SerializeTest();
        TargetClass target = new TargetClass();
        target.Encoded = source.Encoded;

        target.DeserializeTest();

        Assert.Equal("Cube", target.name);
        Assert.Equal(source.position, target.position);
        Assert.Equal(source.rotation, target.rotation);

        // The space and the '!' are not Base64 characters, so Convert.FromBase64String raises
        // FormatException.
        target.Encoded = "not Base64!";
        Assert.Throws<FormatException>(() => target.DeserializeTest());
    }

    [Fact]
    public void PlainValuesAndArraysRoundTripThroughBytes()
    {
        Sample read = new Sample();
        DataSerializer.Deserialize(read, DataSerializer.SerializeToByteArray(Filled()));

        AssertSample(Filled(), read);
    }

    [Fact]
    public void MissingKeyOrOtherTypeLeavesFields()
    {
        // Key i holds a float, s an int and strings a float array, each a type its field does not
        // read; every other key is absent. The test expects all fields to stay as Filled set them.
        DataObject stored = new DataObject();
        stored.SetFloat("i", 9);
        stored.SetInt("s", 1);
        stored.SetFloatArray("strings", new float[] { 1 });
        Sample read = Filled();

        DataSerializer.Deserialize(read, DataObject.ToBytes(stored));

        AssertSample(Filled(), read);
    }

    [Fact]
    public void NullReferenceValuesAreLeftOutAndLeaveFieldsOnRead()
    {
        // Every reference field of this Sample is null, while i is 0 and t exists.
        Sample empty = new Sample();
        byte[] bytes = DataSerializer.SerializeToByteArray(empty);
        Sample read = Filled();

        DataSerializer.Deserialize(read, bytes);

        Assert.Equal("text", read.s);
        Assert.Equal(new int[] { 1, -2 }, read.ints);
        Assert.Equal(new float[] { 0.5f }, read.floats);
        Assert.Equal(new string[] { "a", "text" }, read.strings);
        // Value types are written even at their default, so the 7 from Filled is replaced by 0.
        Assert.Equal(0, read.i);
    }

    [Fact]
    public void UnityValuesRoundTripThroughBase64()
    {
        Sample read = new Sample();
        Transform transform = read.t;
        DataSerializer.Deserialize(read, DataSerializer.Serialize(Filled()));

        // The read fills the existing Transform rather than assigning a new one.
        Assert.Same(transform, read.t);
        AssertSample(Filled(), read);
    }

    [Fact]
    public void UnityValueStoredWithOtherLengthIsLeft()
    {
        DataObject stored = new DataObject();
        // Two floats for a Vector3 and three for a Quaternion do not match their component counts,
        // and nine floats are rejected for t; the test expects all three fields left as they were.
        stored.SetFloatArray("v", new float[] { 1, 2 });
        stored.SetFloatArray("q", new float[] { 1, 2, 3 });
        stored.SetFloatArray("t", new float[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
        Sample read = Filled();

        DataSerializer.Deserialize(read, DataObject.ToBytes(stored));

        AssertSample(Filled(), read);
    }

    [Fact]
    public void TransformArrayOfOtherCountSetsTheGivenTransforms()
    {
        Sample first = Filled();
        Transform given = new Transform();

        // Two transforms are stored, the second null, but only one is given; the result still has
        // two entries, the first being the given instance.
        Transform[] read = DataSerializerUtil.DeserializeTransformArray(DataSerializerUtil.Serialize(new Transform[] { first.t, null }), new Transform[] { given });

        Assert.Equal(2, read.Length);
        Assert.Same(given, read[0]);
        Assert.Equal(first.t.localRotation, given.localRotation);
        Assert.Null(read[1]);
    }

    [Fact]
    public void NestedObjectsWriteAndReadTheirOwnObject()
    {
        Parent parent = new Parent();
        parent.child.n = 1;
        parent.children = new Leaf[] { new Leaf(), new Leaf(), new Leaf() };
        parent.children[0].n = 2;
        parent.children[1].n = 3;
        parent.children[2].n = 4;
        Parent read = new Parent();
        // Holds two leaves while three were stored; the test expects the count of two kept and
        // each existing leaf filled in turn.
        read.children = new Leaf[] { new Leaf(), new Leaf() };

        DataSerializer.Deserialize(read, DataSerializer.SerializeToByteArray(parent));

        Assert.Equal(1, read.child.n);
        Assert.Equal(2, read.children.Length);
        Assert.Equal(2, read.children[0].n);
        Assert.Equal(3, read.children[1].n);
    }

    [Fact]
    public void MissingChildIsLoggedAndLeft()
    {
        Parent read = new Parent();
        read.child.n = 5;
        StringWriter log = new StringWriter();
        // Debug.LogError writes to Console.Error, so swapping it captures the message; the finally
        // restores the stream even if Deserialize throws.
        TextWriter error = Console.Error;
        Console.SetError(log);
        try
        {
            // An empty object has no key child, so the read logs the missing key and leaves n at
            // 5.
            DataSerializer.Deserialize(read, DataObject.ToBytes(new DataObject()));
        }
        finally
        {
            Console.SetError(error);
        }

        Assert.Equal(5, read.child.n);
        Assert.Contains("child", log.ToString());
    }

    [Fact]
    public void MixedTypesAreRebuiltThroughTheFactory()
    {
        Leaf first = new Leaf();
        first.n = 1;
        Word second = new Word();
        second.text = "two";
        Leaf third = new Leaf();
        third.n = 3;
        Mixed mixed = new Mixed();
        mixed.items = new IDataSerializable[] { first, second, third };
        byte[] bytes = DataSerializer.SerializeToByteArray(mixed);

        Mixed read = new Mixed();
        // A one-slot array is given, yet the read is expected to replace it with three items built
        // by the factory.
        read.items = new IDataSerializable[1];
        DataSerializer.Deserialize(read, bytes);

        Assert.Equal(3, read.items.Length);
        Assert.Equal(1, ((Leaf)read.items[0]).n);
        Assert.Equal("two", ((Word)read.items[1]).text);
        Assert.Equal(3, ((Leaf)read.items[2]).n);

        Mixed picked = new Mixed();
        picked.id = "Leaf";
        // With id "Leaf", only entries stored as Leaf are rebuilt; the Word slot and the third
        // slot are expected to stay null while the length stays three.
        DataSerializer.Deserialize(picked, bytes);

        Assert.Equal(3, picked.items.Length);
        Assert.Equal(1, ((Leaf)picked.items[0]).n);
        Assert.Null(picked.items[1]);
        Assert.Null(picked.items[2]);
    }

    [Fact]
    public void DataObjectGettersAndBytes()
    {
        DataObject dataObject = new DataObject();
        dataObject.SetInt("k", 1);
        // The key is set twice; the read copy is expected to give 1, the first value.
        dataObject.SetInt("k", 2);
        dataObject.SetString("s", "v");
        DataObject child = new DataObject();
        // A null type on the child must still survive ToBytes.
        child.type = null;
        child.SetFloat("f", 1.5f);
        dataObject.SetDataObjectArray("children", new DataObject[] { child, null });
        dataObject.SetDataObjectArray("none", null);
        dataObject.SetStringArray("strings", new string[] { "a", null });

        DataObject read = DataObject.FromBytes(DataObject.ToBytes(dataObject));

        Assert.Equal(1, read.GetInt("k", 0));
        // The key holds an int, so asking for a float gives the default, 9.
        Assert.Equal(9, read.GetFloat("k", 9));
        Assert.Equal("v", read.GetString("s", null));
        Assert.Equal("d", read.GetString("missing", "d"));
        Assert.Equal(1.5f, read.GetDataObjectArray("children", null)[0].GetFloat("f", 0));
        // The null entry keeps its slot, so the array still counts two.
        Assert.Equal(2, read.GetDataObjectArray("children", null).Length);
        // A null string in an array is expected to come back as an empty string.
        Assert.Equal(new string[] { "a", "" }, read.GetStringArray("strings", null));
    }

    [Fact]
    public void BytesOutOfRangeThrowInvalidData()
    {
        // Each stream is written by hand with BinaryWriter; FromBytes must reject it with
        // InvalidDataException rather than read past its bounds.
        MemoryStream badIndex = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(badIndex);
        bw.Write(1);
        bw.Write(1);
        bw.Write("default");
        bw.Write((short)1);
        Assert.Throws<InvalidDataException>(() => DataObject.FromBytes(badIndex.ToArray()));

        MemoryStream badCount = new MemoryStream();
        bw = new BinaryWriter(badCount);
        bw.Write(1);
        bw.Write(1);
        bw.Write("default");
        bw.Write((short)0);
        bw.Write((short)4);
        bw.Write((short)0);
        // The final 1000 makes the second stream one that FromBytes must also reject.
        bw.Write(1000);
        Assert.Throws<InvalidDataException>(() => DataObject.FromBytes(badCount.ToArray()));
    }
}
