/*
 * Builds the fixed license client settings: service origin, signing key id, public key modulus and
 * exponent in base64url text, and the product version string. HelperGate passes these to
 * CloudLicenseClient.Create.
 */
using System;

namespace Elvivia.CloudIntegration
{
    internal static class CloudBuildConfiguration
    {
        /// <summary>
        /// Each call returns a new options object.
        /// </summary>
        internal static Elvivia.CloudLicense.CloudLicenseOptions Create()
        {
            return new Elvivia.CloudLicense.CloudLicenseOptions
            {
                ServiceOrigin = new Uri("https://license.example/"),
                KeyId = "elvivia-2026-01",
                PublicModulus = "odM0ncyaJFhvBpFjB7VGtwrNEFLuuBuYI04oH6BGGRyD5gBiO2RZH5QQG2SbKQWOGdJ9Kk_fZzNUk7z1oZbnbfsBVU4sOWDhgZyW_eAsIlquV1iPMjRPYrRSnUyQzzE28I0D5UyZtA86abcGCbDMIx3Yca4D1u9aelK4M5dbHqQW3ElOcldzEtSfwA47agoxT3OUzxOLivc1W-dFHrpwwOzli1s6FmMLiVOXQxEKQBEcrw2d1HXyiKH4ciSajT5c2R3JUAGS7HtjUM7liYLrgpAuKLtW72i4jGB1bk5Em1Fyy6kAqNMWXnmmmhHl8pByjESR67BqUfQe8270hh9HxkEADGkrUpQJR8n7XBC5a_zhSMEen9zNyTEhrOIy7A_yUgMI02rg0sKSmUksQE7HgqflgGuxZhItk1h58m7t2XtYqH4xsFzZcuoczxs6MMJHJzvIM8LfSf7FNoBuJooBr8mOFmQMNpzG45lPUSjwMQIvt49mU8P8djyTYusJDLWL",
                PublicExponent = "AQAB",
                ProductVersion = "3.2.0-cloud"
            };
        }
    }
}
