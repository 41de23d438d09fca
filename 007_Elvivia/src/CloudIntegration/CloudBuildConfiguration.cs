/*
 * Builds the license options for this build: service origin, key id, RSA public key parts in
 * base64url form, and product version string. HelperGate passes the result straight to
 * CloudLicenseClient.Create.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using Elvivia.CloudLicense;

namespace Elvivia.CloudIntegration
{
    static class CloudBuildConfiguration
    {
        internal static CloudLicenseOptions Create()
        {
            // Each call returns a new options object, so no caller shares or changes another's
            // instance.
            return new CloudLicenseOptions {
                ServiceOrigin = new Uri("https://license-service.example/"),
                KeyId = "elvivia-2026-01",
                PublicModulus = "odM0ncyaJFhvBpFjB7VGtwrNEFLuuBuYI04oH6BGGRyD5gBiO2RZH5QQG2SbKQWOGdJ9Kk_fZzNUk7z1oZbnbfsBVU4sOWDhgZyW_eAsIlquV1iPMjRPYrRSnUyQzzE28I0D5UyZtA86abcGCbDMIx3Yca4D1u9aelK4M5dbHqQW3ElOcldzEtSfwA47agoxT3OUzxOLivc1W-dFHrpwwOzli1s6FmMLiVOXQxEKQBEcrw2d1HXyiKH4ciSajT5c2R3JUAGS7HtjUM7liYLrgpAuKLtW72i4jGB1bk5Em1Fyy6kAqNMWXnmmmhHl8pByjESR67BqUfQe8270hh9HxkEADGkrUpQJR8n7XBC5a_zhSMEen9zNyTEhrOIy7A_yUgMI02rg0sKSmUksQE7HgqflgGuxZhItk1h58m7t2XtYqH4xsFzZcuoczxs6MMJHJzvIM8LfSf7FNoBuJooBr8mOFmQMNpzG45lPUSjwMQIvt49mU8P8djyTYusJDLWL",
                PublicExponent = "AQAB",
                ProductVersion = "3.2.0-cloud"
            };
        }
    }
}
