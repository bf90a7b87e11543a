/*
 * Declares UserSetting create, update and delete-by-id members, a single fetch by id, and a query
 * by string user id.
 */
using System.Linq;

namespace Galnelor.ValneLix.Domain.Helpers
{
    public interface IUserSettingsHelper
    {
        void CreateUserSetting(UserSetting userSetting);
        void UpdateUserSetting(UserSetting userSetting);
        void DeleteUserSetting(int userSettingId);
        UserSetting GetSingleUserSetting(int settingId);
        IQueryable<UserSetting> GetUserSettings(string UserId);
    }
}
