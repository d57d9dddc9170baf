/*
 * A serializable uses one method for reading and writing; a factory maps type names to instances
 * and back.
 */
namespace DataSerialize
{
    public interface IDataSerializable
    {
        void Serialize(DataSerializer dataSerializer);
    }

    public interface IDataSerializableFactory
    {
        IDataSerializable GetInstance(string type);

        string GetSerializableType(IDataSerializable dataSerializable);
    }
}
