namespace NORRARO.Vridge.API.Server.Services.Base
{
    /// <summary>
    /// Base for services: it stores the requesting app name and converts objects to bytes and back
    /// through Helpers.
    /// </summary>
    public class TcpService
    {
        public string InUseBy { get; }

        protected TcpService(string requestingAppName)
        {
            InUseBy = requestingAppName;
            
        }

        /// <summary>
        /// An override changes Serialize and Deserialize together, so both directions always use
        /// the same encoding; the default is NET struct layout.
        /// </summary>
        protected virtual SerializationScheme SerializationScheme => SerializationScheme.NET;
        
        protected byte[] Serialize(object obj)
        {
            return SerializationScheme == SerializationScheme.NET ? Helpers.StructToByteArray(obj) : Helpers.ProtoSerialize(obj);
        }

        protected T Deserialize<T>(byte[] array)
        {
            return SerializationScheme == SerializationScheme.NET ? Helpers.ByteArrayToStruct<T>(array) : Helpers.ProtoDeserialize<T>(array);
        }
    }
}
