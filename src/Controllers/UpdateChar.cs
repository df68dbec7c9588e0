namespace MideVik.Controllers
{
    /// <summary>
    /// Holds only UUID strings and carries no value bytes.
    /// </summary>
    public class UpdateChar
    {
        public string ServiceUuid;
        public string CharUuid;
    }
}
