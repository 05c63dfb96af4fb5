using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// Registered only when AES_ENCRYPTION_ENABLED is true. A request body arrives as AES text
    /// (AESCryptoHelper, key AES_ALGORITHM_KEY and iv AES_ALGORITHM_IV), bare or as a JSON string, and is
    /// handed on decrypted as JSON; the response body goes back encrypted the same way.
    /// </summary>
    public class RequestResponseEncryptionDecryptionHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content != null)
            {
                var encrypted = (await request.Content.ReadAsStringAsync()).Trim().Trim('"');
                if (!string.IsNullOrEmpty(encrypted))
                {
                    var headers = request.Content.Headers.ToList();
                    request.Content = new StringContent(AESCryptoHelper.Decrypt(encrypted), Encoding.UTF8, "application/json");
                    foreach (var header in headers.Where(h => h.Key != "Content-Type" && h.Key != "Content-Length"))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }

            var response = await base.SendAsync(request, cancellationToken);

            if (response.Content != null)
            {
                var plain = await response.Content.ReadAsStringAsync();
                if (!string.IsNullOrEmpty(plain))
                {
                    response.Content = new StringContent(AESCryptoHelper.Encrypt(plain), Encoding.UTF8);
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                }
            }

            return response;
        }
    }
}
