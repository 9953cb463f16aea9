/*
 * Pairs a user name with a list of serializable UDF name-value entries.
 */
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models.API
{
    public class UsersUDFs
    {
        public string UserName { get; set; }
        public List<UserUDF> UDFs { get; set; }
    }

    [System.Serializable]
    public class UserUDF {

        public string Name { get; set; }
        public string Value { get; set; }

    }
}
