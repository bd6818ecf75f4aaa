using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Shell.Technical_Services
{
    public static class ObjectHelper
    {
        /// <summary>
        /// A full copy made by serializing the object graph, so every type in it must be
        /// [Serializable].
        /// </summary>
        public static T DeepClone<T>(T source)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
