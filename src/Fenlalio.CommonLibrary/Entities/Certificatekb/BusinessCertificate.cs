/*
 * A certificate's raw bytes and the Id that UserAccess entries reference.
 */
namespace Fenlalio.CommonLibrary.Entities.Certificatekb
{
    public class BusinessCertificate
    {
        public int Id { get; set; }
        public byte[] BinaryData { get; set; }
    }
}
