using System.Collections.Generic;

namespace RenlaRel
{
    public class User
    {
        public string UserName;
        public string Avatar;
        public string FullName;
        public string Language;
        public int Privilege;
       

        public User() { }

        public void Import(Dictionary<string, object> data)
        {
            UserName = (string)data["username"];
            FullName = (string)data["fullname"];
            Language = (string)data["language"];
            Avatar = (string)data["avatar"];
            // Every key must be present with the right type, or the cast throws;
            // LoadDBConfiguration catches and logs that.
            Privilege = (int)data["privilege"];
        }

        public string AvatarURL 
        { 
            get
            {
                const string url = "https://ui-avatars.com/api/?background=0D8ABC&color=fff&name=";
                // Only the first letter of UserName is sent as the avatar initial; an empty name
                // throws IndexOutOfRangeException.
                return url + UserName[0];
            }
        }
    }
}
