/*
 * Serializable model holding one boolean flag, UpdateUsers, and nothing else.
 */
using System;

namespace NorvaVel.Reports.Core.Models.DataService
{
    [Serializable]
    public class OktaGetUsers
    {
        public bool UpdateUsers { get; set; }

    }
}
