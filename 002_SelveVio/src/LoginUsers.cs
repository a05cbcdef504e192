/*
 * Keeps the login accounts for ASP.NET Core Identity in memory and lets the Identity UI login form
 * take a user name in its Email field. MemoryUserStore holds IdentityUser objects keyed by Id, and
 * its Set methods write straight onto those stored objects. LoginNameMetadataProvider runs while
 * MVC builds property metadata, and for the login input's Email property it removes the e-mail
 * validator and the e-mail data type.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;

namespace SelveVio
{
    /// <summary>
    /// The login users, kept in memory (Program seeds them from AppSettings.LoginCredentials). The
    /// store hands out its own objects, so a changed PasswordHash takes effect at once.
    /// </summary>
    public class MemoryUserStore : IUserPasswordStore<IdentityUser>
    {
        /// <summary>
        /// Keyed by IdentityUser.Id; the values are the instances passed to CreateAsync, so later
        /// setters change the stored users directly.
        /// </summary>
        private readonly ConcurrentDictionary<string, IdentityUser> Users = new();

        /// <summary>
        /// TryAdd fails only on a duplicate Id, not on a duplicate user name.
        /// </summary>
        public Task<IdentityResult> CreateAsync(IdentityUser user, CancellationToken cancellationToken)
            => Task.FromResult(Users.TryAdd(user.Id, user) ? IdentityResult.Success : IdentityResult.Failed(new IdentityError { Description = "The user exists." }));
        /// <summary>
        /// Nothing to write back, because the Set methods below already changed the stored object.
        /// </summary>
        public Task<IdentityResult> UpdateAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(IdentityResult.Success);
        public Task<IdentityResult> DeleteAsync(IdentityUser user, CancellationToken cancellationToken)
            => Task.FromResult(Users.TryRemove(user.Id, out _) ? IdentityResult.Success : IdentityResult.Failed());
        public Task<IdentityUser> FindByIdAsync(string userId, CancellationToken cancellationToken) => Task.FromResult(Users.GetValueOrDefault(userId));
        /// <summary>
        /// Scans every user; null when none matches.
        /// </summary>
        public Task<IdentityUser> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
            => Task.FromResult(Users.Values.FirstOrDefault(u => u.NormalizedUserName == normalizedUserName));
        public Task<string> GetUserIdAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.Id);
        public Task<string> GetUserNameAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.UserName);
        /// <summary>
        /// The assignment's value only serves to build a completed Task.
        /// </summary>
        public Task SetUserNameAsync(IdentityUser user, string userName, CancellationToken cancellationToken) => Task.FromResult(user.UserName = userName);
        public Task<string> GetNormalizedUserNameAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.NormalizedUserName);
        public Task SetNormalizedUserNameAsync(IdentityUser user, string normalizedName, CancellationToken cancellationToken) => Task.FromResult(user.NormalizedUserName = normalizedName);
        public Task SetPasswordHashAsync(IdentityUser user, string passwordHash, CancellationToken cancellationToken) => Task.FromResult(user.PasswordHash = passwordHash);
        public Task<string> GetPasswordHashAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.PasswordHash);
        /// <summary>
        /// A user created without a password keeps a null hash and reports false.
        /// </summary>
        public Task<bool> HasPasswordAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.PasswordHash != null);
        public void Dispose() { }
    }

    /// <summary>
    /// The login page of Microsoft.AspNetCore.Identity.UI asks for an e-mail address; here the users
    /// log in with their user name (default "admin"), so that field is a plain text field.
    /// </summary>
    public class LoginNameMetadataProvider : IValidationMetadataProvider, IDisplayMetadataProvider
    {
        /// <summary>
        /// Matches by property name and by the suffix of the container's full type name, so it
        /// applies to the nested InputModel of any type whose name ends in LoginModel.
        /// </summary>
        private static bool IsLoginName(ModelMetadataIdentity key) => key.Name == "Email" && key.ContainerType?.FullName?.EndsWith("LoginModel+InputModel") == true;

        public void CreateValidationMetadata(ValidationMetadataProviderContext context)
        {
            // ToArray copies the matches first, because removing from ValidatorMetadata while
            // enumerating it would break the enumeration.
            if (IsLoginName(context.Key))
                foreach (var attribute in context.ValidationMetadata.ValidatorMetadata.OfType<EmailAddressAttribute>().ToArray())
                    context.ValidationMetadata.ValidatorMetadata.Remove(attribute);
        }

        /// <summary>
        /// Clearing DataTypeName drops the e-mail data type, so the field renders as plain text.
        /// </summary>
        public void CreateDisplayMetadata(DisplayMetadataProviderContext context)
        {
            if (IsLoginName(context.Key))
                context.DisplayMetadata.DataTypeName = null;
        }
    }
}
