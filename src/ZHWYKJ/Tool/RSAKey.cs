namespace ZHWYKJ.Tool
{
    /// <summary>
    /// RSA 密钥对（.NET XML 格式）
    /// </summary>
    public class RSAKey
    {
        public string PrivateKey { get; set; }

        public string PublicKey { get; set; }
    }
}
