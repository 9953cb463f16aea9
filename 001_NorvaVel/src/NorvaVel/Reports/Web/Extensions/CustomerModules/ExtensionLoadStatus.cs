/*
 * Names six extension load states, with integer values following declaration order from zero.
 */
namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

public enum ExtensionLoadStatus
{
    Discovered,
    PackageValidated,
    Configured,
    Active,
    Disabled,
    Failed
}
