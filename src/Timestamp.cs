/*
 * Gets an RFC 3161 timestamp token for a SHA-256 hash. It builds a request with a random nonce
 * that asks for the authority's certificate, posts its DER encoding over HTTP, and parses and
 * checks the reply against that request. The address is the url argument, or the static TsaUrl
 * when url is null or empty, so TsaUrl is process-wide state for all callers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace IxriLia
{
    /// <summary>
    /// An RFC 3161 client: asks a timestamp authority for a token over a SHA-256 hash.
    /// </summary>
    public static class Timestamp
    {
        /// <summary>
        /// The timestamp authority's address, used when a call gives an empty url.
        /// </summary>
        public static string TsaUrl { get; set; }

        public static TimeStampToken GetResponse(byte[] hash, string url)
        {
            if (string.IsNullOrEmpty(url))
                url = TsaUrl;
            if (string.IsNullOrEmpty(url))
                throw new InvalidOperationException("No timestamp authority address is set");

            var requestGenerator = new TimeStampRequestGenerator();
            requestGenerator.SetCertReq(true);
            // Abs keeps the nonce non-negative, since NextLong can return a negative value.
            var nonce = BigInteger.ValueOf(new SecureRandom().NextLong()).Abs();
            var request = requestGenerator.Generate(TspAlgorithms.Sha256, hash, nonce);

            byte[] responseBytes;
            using (var client = new HttpClient())
            using (var content = new ByteArrayContent(request.GetEncoded()))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
                // These block on the async HTTP calls; a non-success status throws
                // HttpRequestException from EnsureSuccessStatusCode.
                var response = client.PostAsync(url, content).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                responseBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }

            var timeStampResponse = new TimeStampResponse(responseBytes);
            // Validate throws when the token does not match this request's hash, nonce or
            // certificate request; a refused request carries no token and becomes the TspException
            // below.
            timeStampResponse.Validate(request);
            if (timeStampResponse.TimeStampToken == null)
                throw new TspException("Timestamp refused: " + timeStampResponse.GetStatusString());
            return timeStampResponse.TimeStampToken;
        }
    }
}
