/*
 * Trial, licensed and expired license states, numbered explicitly from zero.
 */
namespace Caldelia.Core.Licensing
{
    public enum LicenseMode
    {
        Trial = 0,
        Licensed = 1,
        Expired = 2
    }
}
