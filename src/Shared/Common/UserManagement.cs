/*
 * User record whose Copy returns a separate instance with the same ID, name and hash, so edits to
 * the copy leave the original unchanged.
 */
namespace BRATEVEL.BTD200.Common
{
    public class User
    {
        public int ID { get; set; }
        public string UserName { get; set; } = "";
        public string PasswordHash { get; set; } = "";

        public User Copy()
        {
            return new User { ID = ID, UserName = UserName, PasswordHash = PasswordHash };
        }
    }
}
