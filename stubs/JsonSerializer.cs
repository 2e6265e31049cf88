// Stand-in (working replacement) for the host's JSON serializer: hands on to DataContractJsonSerializer, so
// the keys come from [DataMember(Name = ...)].
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.Serializers
{
    public static class JsonSerializer
    {
        public static string Serialize(object obj)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
