namespace MideVik.Controllers
{
    /// <summary>
    /// Carries a characteristic's UUID strings together with the value bytes it was updated with.
    /// </summary>
    public class UpdatedChar
    {
        public string ServiceUuid;
        public string CharUuid;
        public byte[] Bytes;
    }
}
