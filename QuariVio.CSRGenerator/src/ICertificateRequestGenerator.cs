/*
 * Contract for producing a certificate request together with its RSA private key.
 */
using CERTENROLLLib;
using System.Security.Cryptography;

namespace QuariVio.CSRGenerator
{
  public interface ICertificateRequestGenerator
  {
    string GenerateCertificateRequest (out RSACryptoServiceProvider privateKey);
  }
}
