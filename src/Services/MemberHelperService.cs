/*
 * Creates and checks password reset tokens for members, and reads a member's email and username
 * properties. A token is the encrypted text of the username and an expiry time in ticks.
 * ValidatePasswordResetToken decrypts a presented token, checks its shape and expiry, and requires
 * it to equal the token stored on the member under resetPasswordToken. Every failure, a null
 * member included, comes back as a failed ValidationResult carrying the exception message rather
 * than as a thrown exception.
 */
using Application.Common.Models;
using Application.Common.Services;
using Microsoft.AspNetCore.Http;
using System;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Extensions;

namespace Application.Common.Umbraco.Services
{
    public class MemberHelperService
    {
        /// <summary>
        /// Property aliases read from member content.
        /// </summary>
        private const string _email = "Email";
        private const string _username = "Username";
        private const string _resetPasswordToken = "resetPasswordToken";

        private readonly EncryptionService _encryptionService;

        public MemberHelperService(EncryptionService encryptionService)
        {
            _encryptionService = encryptionService;
        }
    
        #region ResetPasswordToken
        public virtual string CreatePasswordResetToken(string username, int expiresInSeconds = 86400)
        {
            // The default of 86400 seconds puts the expiry one day from now, in local time.
            // Validation splits on ';', so a username that contains ';' gives more than two parts,
            // and its token is rejected as malformed.
            var tokenValue = $"{username};{DateTime.Now.AddSeconds(expiresInSeconds).Ticks}";
            return _encryptionService.Encrypt(tokenValue);
        }

        public virtual ValidationResult ValidatePasswordResetToken(IMember member, string token)
        {
            try
            {
                if (member == null)
                    throw new ArgumentNullException(nameof(member));

                return ValidatePasswordResetToken(member.GetValue<string>(_resetPasswordToken), token);
            }
            catch (Exception ex)
            {
                return new ValidationResult(false, ex.Message);
            }
        }

        public virtual ValidationResult ValidatePasswordResetToken(IPublishedContent member, string token)
        {
            try
            {
                if (member == null)
                    throw new ArgumentNullException(nameof(member));

                return ValidatePasswordResetToken(member.Value<string>(_resetPasswordToken), token);
            }
            catch (Exception ex)
            {
                return new ValidationResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Both member-based overloads end here; memberToken is the value stored on the member and
        /// token is the one presented.
        /// </summary>
        public virtual ValidationResult ValidatePasswordResetToken(string memberToken, string token)
        {
            try
            {
                if (memberToken == null)
                    throw new ArgumentNullException(nameof(memberToken));

                var tokenValue = _encryptionService.Decrypt(token);

                if (tokenValue == null)
                    throw new NullReferenceException(nameof(tokenValue));

                var components = tokenValue.Split(';',
                    StringSplitOptions.RemoveEmptyEntries);

                if (components.Length != 2)
                    throw new FormatException("Token has invalid format");

                // The second part is read as local-time ticks; a non-numeric part makes Convert
                // throw, and that is reported as a failure like the others.
                if (new DateTime(Convert.ToInt64(components[1])) < DateTime.Now)
                    throw new Exception("Token has expired");

                // Exact ordinal comparison of the two encrypted strings, made only after the
                // expiry check passes.
                if (memberToken != token)
                    throw new Exception("Token does not match");
            }
            catch (Exception ex)
            {
                return new ValidationResult(false, ex.Message);
            }

            return new ValidationResult(true);
        }

        public virtual string? GetEmail(IPublishedContent member)
        {
            // A member without this property gives an empty string, not null.
            return member.Value<string>(_email, defaultValue: "");
        }
        
        public virtual string? GetUsername(IPublishedContent member)
        {
            return member.Value<string>(_username, defaultValue: "");
        }
        #endregion
    }
}
