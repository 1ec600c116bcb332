/*
 * Activation state; Active is its only value and so the default.
 */
namespace Fenlalio.CommonLibrary.Entities.Common
{
    public enum BaseStateEnum
    {
        Active
    }
}
