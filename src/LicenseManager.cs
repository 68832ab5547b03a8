/*
 * Decides whether the PRO tier is unlocked, from one of two key kinds. Keys starting "SI14." carry
 * a JSON payload signed by the vendor and are checked offline against an embedded RSA public key;
 * every other key is sent to the Gumroad license verify endpoint. ActivateAndSave routes a key by
 * its prefix and, on success, writes a JSON license file into the application folder.
 * LoadCurrentLicense reads that file back: RSA keys are verified again from scratch, while Gumroad
 * entries are trusted only if their SHA-256 tag still matches and their expiry has not passed.
 * DeactivateLicense deletes the file. Most failures come back as a LicenseInfo with IsValidPro
 * false and a Spanish StatusMessage rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalnoVan
{
    /// <summary>
    /// Result of any licence check handed back to the UI. Only IsValidPro decides whether PRO is
    /// unlocked; StatusMessage is text meant for the user.
    /// </summary>
    public class LicenseInfo
    {
        public bool IsValidPro { get; set; }
        public string Source { get; set; }       // RSA_OFFLINE | GUMROAD
        public string Owner { get; set; }
        public string Email { get; set; }
        public string Issued { get; set; }
        public string Expires { get; set; }      // PERPETUAL or yyyy-MM-dd
        public string RawKey { get; set; }
        public string StatusMessage { get; set; }
    }

    // License state as persisted on disk (zalnovan.lic, plain JSON).
    internal class StoredLicenseFile
    {
        public string Mode { get; set; }          // RSA | GUMROAD
        public string LicenseKey { get; set; }
        public string InstanceId { get; set; }    // Gumroad purchase id
        public string Owner { get; set; }
        public string Email { get; set; }
        public string Expires { get; set; }
        public string IntegrityTag { get; set; }  // SHA256 of key|instance|owner|expires
    }

    /// <summary>
    /// Stateless apart from its constants; every call reads or writes the license file again rather
    /// than caching a result in memory.
    /// </summary>
    public static class LicenseManager
    {
        // ---------------------------------------------------------------------
        // VENDOR PUBLIC KEY (2048-bit RSA), used only to verify signatures.
        // ---------------------------------------------------------------------
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>wh4fuwhZyWLGQkSzzVUey5ImJ1pn8aNdo7QYucl0lc+Gd2vj1KYLqYGmFBqddsNP5kbVOeq3qDdbcNYYA1DrxlX6dPBG59qqnzn1lHDHl/ei/O4cjSsJIV1CsAs+FJGovqPPir7RxzbjSpbbtUkLJquvZ/iyBgC64MqVn2o1l1oEGvaSuTfDRU7Fj4XviB0M/lyBj0WNc4sTHboKmJ6MWQadF2b384omqMt9P2csG+arHMu+UWg3vK1VKaEH65rcEGUaidHCewNKHjFmR2ULpQjDmRfrQyz+bAhkCvjRg6AHA1GuNj3IJdWYA4icIDJdGdxXglWDzl6S1eeMIQZaoQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // Gumroad product id for online activation. Empty disables online activation.
        private static readonly string GumroadProductId = "YOUR_GUMROAD_PRODUCT_ID";

        // Max concurrent machines to bind to the same license key (client anti-sharing cap).
        private static readonly int MaxGumroadActivationsPerKey = 3;

        /// <summary>
        /// The file sits beside the executable, so it moves with the application folder, and
        /// activation needs that folder to be writable.
        /// </summary>
        public static string GetLicenseFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zalnovan.lic");
        }

        /// <summary>
        /// Runs the cheapest checks first: whether the file exists, then parsing, then the branch
        /// chosen by Mode. Anything unexpected ends in the free-edition result built below.
        /// </summary>
        public static LicenseInfo LoadCurrentLicense()
        {
            // Returned unchanged for a missing file, unreadable JSON, a blank key, an unknown
            // Mode, a tag mismatch or any exception.
            LicenseInfo info = new LicenseInfo
            {
                IsValidPro = false,
                Owner = "Free Edition",
                StatusMessage = "Versión Gratuita (Con marca de agua)"
            };

            // Read on-disk license JSON
            try
            {
                string stored = GetLicenseFilePath();
                if (File.Exists(stored))
                {
                    var serializer = new JavaScriptSerializer();
                    var json = File.ReadAllText(stored, Encoding.UTF8);
                    var licFile = serializer.Deserialize<StoredLicenseFile>(json);
                    if (licFile != null && !string.IsNullOrWhiteSpace(licFile.LicenseKey))
                    {
                        // For RSA entries the stored Owner, Email and Expires are ignored, because
                        // the key itself is checked again. Editing those fields therefore changes
                        // nothing, and the expiry date is checked on every load.
                        if (licFile.Mode == "RSA")
                            return VerifyOfflineRsaKey(licFile.LicenseKey);

                        // Both of these Mode values take the cached online path; no network call
                        // is made here.
                        if (licFile.Mode == "GUMROAD" || licFile.Mode == "LS")
                        {
                            // The tag covers the key, InstanceId, Owner and Expires, so editing
                            // any of them, or the tag itself, makes the comparison fail. Mode and
                            // Email are not part of the tag.
                            string tag = ComputeCacheTag(licFile.LicenseKey, licFile.InstanceId, licFile.Owner, licFile.Expires);
                            if (!string.Equals(tag, licFile.IntegrityTag, StringComparison.Ordinal))
                                return info; // tampered cache

                            // Entries written by ActivateViaGumroad always hold PERPETUAL, which
                            // passes this check.
                            if (!CheckNotExpired(licFile.Expires))
                            {
                                info.StatusMessage = "La licencia ha expirado (" + licFile.Expires + ").";
                                return info;
                            }

                            // Owner falls back to a generic label when blank, and a null Expires
                            // is reported as PERPETUAL.
                            return new LicenseInfo
                            {
                                IsValidPro = true,
                                Source = "GUMROAD",
                                Owner = string.IsNullOrWhiteSpace(licFile.Owner) ? "Cliente PRO" : licFile.Owner,
                                Email = licFile.Email ?? "",
                                Expires = licFile.Expires ?? "PERPETUAL",
                                RawKey = licFile.LicenseKey,
                                StatusMessage = "Licencia PRO activa (Gumroad)"
                            };
                        }
                    }
                }
            }
            catch { }

            // Reached when no branch returned earlier, including after a swallowed exception.
            return info;
        }

        /// <summary>
        /// Activates a license key in-place.
        /// - SI14.* keys are verified with the embedded RSA-2048 public key (fully offline).
        /// - Everything else is verified online against Gumroad (requires GumroadProductId).
        /// </summary>
        public static LicenseInfo ActivateAndSave(string inputKey)
        {
            // A blank key is rejected before anything reads or writes the license file.
            if (string.IsNullOrWhiteSpace(inputKey))
                return new LicenseInfo { IsValidPro = false, StatusMessage = "Introduce una clave de licencia." };

            // All spaces and line breaks are removed, not only those at the ends, so a key pasted
            // across lines as "SI14.ab c\r\n.def" becomes "SI14.abc.def". Tabs are stripped only
            // at the ends, by Trim.
            string cleanKey = inputKey.Trim()
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace(" ", "");

            // The prefix test ignores case. Any key without this prefix, including a mistyped
            // offline key, goes to the online check.
            if (cleanKey.StartsWith("SI14.", StringComparison.OrdinalIgnoreCase))
            {
                // Only a valid key is saved, so a failed attempt leaves any existing license file
                // as it was.
                LicenseInfo offline = VerifyOfflineRsaKey(cleanKey);
                if (offline.IsValidPro)
                {
                    // No IntegrityTag is written for RSA mode, because loading verifies the
                    // signature instead.
                    StoredLicenseFile stored = new StoredLicenseFile
                    {
                        Mode = "RSA",
                        LicenseKey = cleanKey,
                        Owner = offline.Owner,
                        Email = offline.Email,
                        Expires = offline.Expires
                    };
                    // Not wrapped in a try here, so a write error reaches the caller as an
                    // exception.
                    SaveStoredFile(stored);
                }
                return offline;
            }

            // Every key that is not an offline key goes online.
            return ActivateViaGumroad(cleanKey);
        }

        /// <summary>
        /// Only removes the local file and makes no network call. Errors such as a locked file are
        /// swallowed silently, so callers must call LoadCurrentLicense again to see the resulting
        /// state.
        /// </summary>
        public static void DeactivateLicense()
        {
            try
            {
                string storedPath = GetLicenseFilePath();
                if (File.Exists(storedPath))
                    File.Delete(storedPath);
            }
            catch { }
        }

        // --------------------------------------------------------------------
        // Asymmetric RSA verification of SI14.<payloadB64>.<signatureB64> keys.
        // The payload is a JSON document with product id, expiry and owner
        // metadata, signed by the vendor.
        // --------------------------------------------------------------------
        public static LicenseInfo VerifyOfflineRsaKey(string cleanKey)
        {
            // Bad base64, an unloadable key, bad JSON or any other exception lands in the catch
            // below and returns the decode-failure message.
            try
            {
                // The expected form is prefix.payload.signature; base64url text contains no dots,
                // so exactly three parts are required.
                string[] parts = cleanKey.Split('.');
                if (parts.Length != 3 || !parts[0].Equals("SI14", StringComparison.OrdinalIgnoreCase))
                    return new LicenseInfo { IsValidPro = false, StatusMessage = "Formato de clave SI14 inválido." };

                // Both halves use the URL-safe base64 alphabet and may lack padding; see
                // Base64UrlDecode.
                byte[] payloadBytes = Base64UrlDecode(parts[1]);
                byte[] signatureBytes = Base64UrlDecode(parts[2]);

                bool isValid;
                // FromXmlString replaces the generated key with the embedded public key, so this
                // object can only verify signatures, not create them.
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    rsa.FromXmlString(PublicKeyXml);

                    // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the
                    // SHA-256 hash of the raw payload bytes, exactly as they were decoded.
                    using (var sha = SHA256.Create())
                        isValid = rsa.VerifyData(payloadBytes, sha, signatureBytes);
                }

                // The signature is checked before the payload is parsed, so unsigned JSON is never
                // read.
                if (!isValid)
                    return new LicenseInfo { IsValidPro = false, StatusMessage = "Firma criptográfica inválida. La clave ha sido alterada o no es auténtica." };

                string payloadJson = Encoding.UTF8.GetString(payloadBytes);
                var serializer = new JavaScriptSerializer();
                // Missing fields read as "" through GetDictStr rather than throwing.
                var payload = serializer.Deserialize<Dictionary<string, object>>(payloadJson);

                string product = GetDictStr(payload, "product");
                string tier = GetDictStr(payload, "tier");
                string owner = GetDictStr(payload, "owner");
                string email = GetDictStr(payload, "email");
                string issued = GetDictStr(payload, "issued");
                string expires = GetDictStr(payload, "expires");

                // A correctly signed key is still refused unless product and tier both match,
                // ignoring case.
                if (!string.Equals(product, "ZalnoVan", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(tier, "PRO", StringComparison.OrdinalIgnoreCase))
                {
                    return new LicenseInfo { IsValidPro = false, StatusMessage = "Esta clave pertenece a otro producto." };
                }

                // A blank, PERPETUAL or unparsable expiry passes; see CheckNotExpired.
                if (!CheckNotExpired(expires))
                {
                    return new LicenseInfo { IsValidPro = false, StatusMessage = "Esta licencia expiró el " + expires + "." };
                }

                // A blank owner and a blank expiry are replaced with defaults, so a blank expiry
                // is shown as PERPETUAL.
                return new LicenseInfo
                {
                    IsValidPro = true,
                    Source = "RSA_OFFLINE",
                    Owner = string.IsNullOrWhiteSpace(owner) ? "Taller Autorizado PRO" : owner,
                    Email = email,
                    Issued = issued,
                    Expires = string.IsNullOrWhiteSpace(expires) ? "PERPETUAL" : expires,
                    RawKey = cleanKey,
                    StatusMessage = "Licencia PRO verificada criptográficamente (RSA-2048)."
                };
            }
            catch
            {
                return new LicenseInfo { IsValidPro = false, StatusMessage = "No se pudo decodificar la clave de licencia." };
            }
        }

        // --------------------------------------------------------------------
        // Online activation against the Gumroad license API.
        // Called for keys that do not start with SI14.
        // --------------------------------------------------------------------
        private static LicenseInfo ActivateViaGumroad(string licenseKey)
        {
            // With no product id configured, online keys are refused without any network call.
            if (string.IsNullOrWhiteSpace(GumroadProductId))
            {
                return new LicenseInfo
                {
                    IsValidPro = false,
                    StatusMessage = "La validación online de Gumroad aún está pendiente de configurar el Product ID (usa una clave offline SI14...)."
                };
            }

            try
            {
                // This assignment sets the protocol for all later ServicePointManager connections
                // in the process, not only for this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Form-encoded body. increment_uses_count asks the service to raise the key's use
                // counter, and the cap check below reads that counter back.
                string post = "product_id=" + Uri.EscapeDataString(GumroadProductId)
                            + "&license_key=" + Uri.EscapeDataString(licenseKey)
                            + "&increment_uses_count=true";
                byte[] data = Encoding.UTF8.GetBytes(post);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://api.gumroad.com/v2/licenses/verify");
                req.Method = "POST";
                req.Accept = "application/json";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "ZalnoVan/1.1 (Telmevik.G Technologies)";
                // The timeout is in milliseconds, so 10 seconds. A timeout raises a WebException
                // with no Response and gives the generic connection message.
                req.Timeout = 10000;
                req.ContentLength = data.Length;

                // The body has to be written before GetResponse sends the request.
                using (Stream reqStream = req.GetRequestStream())
                    reqStream.Write(data, 0, data.Length);

                string json;
                // A non-success HTTP status makes GetResponse throw a WebException, which the
                // handler below reads.
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    json = reader.ReadToEnd();

                var serializer = new JavaScriptSerializer();
                var gr = serializer.Deserialize<Dictionary<string, object>>(json);

                // A missing "success" field counts as a rejection.
                bool success = gr.ContainsKey("success") && Convert.ToBoolean(gr["success"]);
                if (!success)
                {
                    string msg = GetDictStr(gr, "message");
                    return new LicenseInfo
                    {
                        IsValidPro = false,
                        StatusMessage = string.IsNullOrEmpty(msg) ? "Gumroad rechazó la clave de licencia." : "Error de activación: " + msg
                    };
                }

                // A missing "uses" counts as 1. With the cap at 3, uses 3 is accepted and uses 4
                // is refused. A cap of 0 or below turns the check off.
                int uses = gr.ContainsKey("uses") ? Convert.ToInt32(gr["uses"]) : 1;
                if (MaxGumroadActivationsPerKey > 0 && uses > MaxGumroadActivationsPerKey)
                    return new LicenseInfo { IsValidPro = false, StatusMessage = "Esta clave ha superado el límite máximo de activaciones (" + MaxGumroadActivationsPerKey + " USBs)." };

                string owner = "Taller PRO";
                string email = "";
                string instanceId = "";
                // Purchase details are read only when "purchase" parsed as a JSON object;
                // otherwise the default owner and an empty InstanceId are kept.
                if (gr.ContainsKey("purchase") && gr["purchase"] is Dictionary<string, object>)
                {
                    var purchase = (Dictionary<string, object>)gr["purchase"];
                    bool refunded = purchase.ContainsKey("refunded") && Convert.ToBoolean(purchase["refunded"]);
                    bool chargeback = purchase.ContainsKey("chargebacked") && Convert.ToBoolean(purchase["chargebacked"]);
                    bool disputed = purchase.ContainsKey("disputed") && Convert.ToBoolean(purchase["disputed"]);
                    // A refunded, charged-back or disputed purchase is refused before anything is
                    // saved.
                    if (refunded || chargeback || disputed)
                        return new LicenseInfo { IsValidPro = false, StatusMessage = "Esta licencia fue reembolsada o anulada y ya no es válida." };

                    string fullName = GetDictStr(purchase, "full_name");
                    string email2 = GetDictStr(purchase, "email");
                    instanceId = GetDictStr(purchase, "id");
                    // Owner comes from the full name, else the email, else the "Taller PRO"
                    // default.
                    if (!string.IsNullOrWhiteSpace(fullName)) owner = fullName;
                    else if (!string.IsNullOrWhiteSpace(email2)) owner = email2;
                    if (!string.IsNullOrWhiteSpace(email2)) email = email2;
                }

                // Online activations are always cached as perpetual, so the expiry check on later
                // loads always passes for them.
                string perpetualExpiry = "PERPETUAL";
                StoredLicenseFile stored = new StoredLicenseFile
                {
                    Mode = "GUMROAD",
                    LicenseKey = licenseKey,
                    InstanceId = instanceId,
                    Owner = owner,
                    Email = email,
                    Expires = perpetualExpiry,
                    IntegrityTag = ComputeCacheTag(licenseKey, instanceId, owner, perpetualExpiry)
                };
                // Written inside the try, so a write failure is caught by the general catch and
                // reported as an unrecognised key.
                SaveStoredFile(stored);

                return new LicenseInfo
                {
                    IsValidPro = true,
                    Source = "GUMROAD",
                    Owner = owner,
                    Email = email,
                    Expires = perpetualExpiry,
                    RawKey = licenseKey,
                    StatusMessage = "Licencia PRO activada correctamente (Gumroad)."
                };
            }
            catch (WebException wex)
            {
                // An error response may still carry JSON with a "message", which is shown to the
                // user. If reading or parsing it fails, the generic connection message below is
                // used.
                if (wex.Response != null)
                {
                    try
                    {
                        using (var stream = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            string eresp = stream.ReadToEnd();
                            var es = new JavaScriptSerializer();
                            var ed = es.Deserialize<Dictionary<string, object>>(eresp);
                            string emsg = GetDictStr(ed, "message");
                            if (!string.IsNullOrEmpty(emsg))
                                return new LicenseInfo { IsValidPro = false, StatusMessage = "Clave no válida: " + emsg };
                        }
                    }
                    catch { }
                }
                return new LicenseInfo { IsValidPro = false, StatusMessage = "No se pudo validar online (revisa Internet o usa una clave offline SI14...)." };
            }
            catch
            {
                // Covers everything that is not a WebException, such as cast or conversion errors
                // on the response and file write errors.
                return new LicenseInfo { IsValidPro = false, StatusMessage = "Clave de licencia no reconocida." };
            }
        }

        /// <summary>
        /// Blank or PERPETUAL means no limit. A value that does not parse exactly as yyyy-MM-dd
        /// also returns true. A parsed date is valid through the whole of that local day and fails
        /// from the next day on.
        /// </summary>
        private static bool CheckNotExpired(string expires)
        {
            if (string.IsNullOrWhiteSpace(expires)
                || expires.Equals("PERPETUAL", StringComparison.OrdinalIgnoreCase))
                return true;

            DateTime d;
            return !DateTime.TryParseExact(expires.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                   || DateTime.Today <= d.Date;
        }

        /// <summary>
        /// Overwrites any existing file completely with the serialized object; I/O errors are not
        /// caught here.
        /// </summary>
        private static void SaveStoredFile(StoredLicenseFile stored)
        {
            var serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(stored);
            File.WriteAllText(GetLicenseFilePath(), json, Encoding.UTF8);
        }

        /// <summary>
        /// Joins a fixed prefix and the four fields with "|", treating null as empty, and returns
        /// the SHA-256 hash as a 44-character base64 string. Because null and "" give the same tag,
        /// both the writer and LoadCurrentLicense get matching tags.
        /// </summary>
        private static string ComputeCacheTag(string key, string inst, string owner, string exp)
        {
            string raw = "CACHE-TAG-SALT-PLACEHOLDER|" + (key ?? "") + "|" + (inst ?? "") + "|" + (owner ?? "") + "|" + (exp ?? "");
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                return Convert.ToBase64String(h);
            }
        }

        /// <summary>
        /// Turns URL-safe characters back into standard base64 and restores padding. A 6-character
        /// input gets "==" to reach 8, and a 7-character input gets "=". A length that leaves a
        /// remainder of 1 gets no padding and makes FromBase64String throw.
        /// </summary>
        private static byte[] Base64UrlDecode(string input)
        {
            string output = input.Replace('-', '+').Replace('_', '/');
            switch (output.Length % 4)
            {
                case 2: output += "=="; break;
                case 3: output += "="; break;
            }
            return Convert.FromBase64String(output);
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value. Anything else goes
        /// through ToString, so a JSON true becomes "True" and a number becomes its digits.
        /// </summary>
        private static string GetDictStr(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return "";
            return d[key].ToString();
        }
    }
}
