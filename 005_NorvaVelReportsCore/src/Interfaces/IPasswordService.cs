/*
 * Declares two password generators, current and legacy, each returning a string.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IPasswordService 
    {
        string CreatePass();
        string CreateLegacyPass();
    }
}
