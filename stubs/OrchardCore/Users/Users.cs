// Stand-in for OrchardCore's users: the user entity, its store (a JSON file in App_Data) under
// ASP.NET Identity's UserManager, and the extension points the modules implement.
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OrchardCore.Entities;
using OrchardCore.Users.Models;

namespace OrchardCore.Users
{
    public interface IUser
    {
        string UserName { get; }
    }
}

namespace OrchardCore.Users.Models
{
    public class User : Entity, IUser
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string NormalizedUserName { get; set; }
        public string Email { get; set; }
        public List<string> RoleNames { get; set; } = new();
        public List<UserLoginInfo> LoginInfos { get; set; } = new();
    }

    public class SerializableClaim
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }
}

namespace OrchardCore.Users.Services
{
    public interface IUserClaimsProvider
    {
        Task GenerateAsync(IUser user, ClaimsIdentity claims);
    }

    public class UserStore : IUserLoginStore<IUser>
    {
        private readonly string _path;
        private readonly List<User> _users;

        public UserStore(string appDataPath)
        {
            _path = Path.Combine(appDataPath, "users.json");
            _users = File.Exists(_path) ? JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(_path)) : new();
        }

        private Task<IUser> Find(Func<User, bool> predicate)
        {
            lock (_users) return Task.FromResult<IUser>(_users.FirstOrDefault(predicate));
        }

        private Task<IdentityResult> Save()
        {
            lock (_users)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JsonConvert.SerializeObject(_users, Formatting.Indented));
            }
            return Task.FromResult(IdentityResult.Success);
        }

        /// <summary>
        /// A null user gets a NullReferenceException in this stub, unlike OrchardCore's UserStore,
        /// which throws ArgumentNullException before using it.
        /// </summary>
        public Task<IdentityResult> CreateAsync(IUser user, CancellationToken cancellationToken)
        {
            var u = (User)user;
            u.UserId ??= Guid.NewGuid().ToString("n");
            lock (_users) _users.Add(u);
            return Save();
        }

        public Task<IdentityResult> UpdateAsync(IUser user, CancellationToken cancellationToken) => Save();

        public Task<IdentityResult> DeleteAsync(IUser user, CancellationToken cancellationToken)
        {
            lock (_users) _users.Remove((User)user);
            return Save();
        }

        public Task<IUser> FindByIdAsync(string userId, CancellationToken cancellationToken) => Find(u => u.UserId == userId);

        public Task<IUser> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
            => Find(u => u.NormalizedUserName == normalizedUserName);

        public Task<string> GetUserIdAsync(IUser user, CancellationToken cancellationToken) => Task.FromResult(((User)user).UserId);

        public Task<string> GetUserNameAsync(IUser user, CancellationToken cancellationToken) => Task.FromResult(user.UserName);

        public Task SetUserNameAsync(IUser user, string userName, CancellationToken cancellationToken)
        {
            ((User)user).UserName = userName;
            return Task.CompletedTask;
        }

        public Task<string> GetNormalizedUserNameAsync(IUser user, CancellationToken cancellationToken)
            => Task.FromResult(((User)user).NormalizedUserName);

        public Task SetNormalizedUserNameAsync(IUser user, string normalizedName, CancellationToken cancellationToken)
        {
            ((User)user).NormalizedUserName = normalizedName;
            return Task.CompletedTask;
        }

        public Task AddLoginAsync(IUser user, UserLoginInfo login, CancellationToken cancellationToken)
        {
            ((User)user).LoginInfos.Add(login);
            return Task.CompletedTask;
        }

        public Task RemoveLoginAsync(IUser user, string loginProvider, string providerKey, CancellationToken cancellationToken)
        {
            ((User)user).LoginInfos.RemoveAll(l => l.LoginProvider == loginProvider && l.ProviderKey == providerKey);
            return Task.CompletedTask;
        }

        public Task<IList<UserLoginInfo>> GetLoginsAsync(IUser user, CancellationToken cancellationToken)
            => Task.FromResult<IList<UserLoginInfo>>(((User)user).LoginInfos);

        public Task<IUser> FindByLoginAsync(string loginProvider, string providerKey, CancellationToken cancellationToken)
            => Find(u => u.LoginInfos.Any(l => l.LoginProvider == loginProvider && l.ProviderKey == providerKey));

        public void Dispose()
        {
        }
    }
}

namespace OrchardCore.Users.Handlers
{
    public interface IExternalLoginEventHandler
    {
        Task UpdateUserAsync(UpdateUserContext context);
    }

    public class UpdateUserContext
    {
        public UpdateUserContext(IUser user, string loginProvider, IEnumerable<SerializableClaim> externalClaims, JObject userProperties)
        {
            User = user;
            LoginProvider = loginProvider;
            ExternalClaims = externalClaims;
            UserProperties = userProperties;
        }

        public IUser User { get; }
        public string LoginProvider { get; }
        public IEnumerable<SerializableClaim> ExternalClaims { get; }
        public JObject UserProperties { get; }
    }
}
