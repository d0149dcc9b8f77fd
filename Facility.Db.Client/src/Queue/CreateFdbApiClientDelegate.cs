using System.Security.Cryptography.X509Certificates;
using Facility.Db.Client.Api;

namespace Facility.Db.Client.Queue;

// https://stackoverflow.com/questions/79107151/reuse-http-connections-between-separate-requests-in-c-sharp-httpclient
internal delegate IFdbApiClient CreateFdbApiClientDelegate(X509Certificate2 clientCertificate, LegacyClientInfo legacyClientInfo);
