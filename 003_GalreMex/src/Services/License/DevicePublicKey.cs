using System.Security.Cryptography;
using GalreMex.Services.License.Models;

namespace GalreMex.Services.License;

/// <summary>
/// デバイス公開鍵（PublicKeySpki）
/// </summary>
/// <param name="KeyId">鍵ID</param>
/// <param name="PublicKeySpki">公開鍵（SPKI）</param>
/// <param name="KeyStorage">鍵の保管先</param>
public sealed record DevicePublicKey(
    string KeyId,
    string PublicKeySpki,
    string KeyStorage);
