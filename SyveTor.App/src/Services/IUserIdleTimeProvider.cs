/*
 * Supplies a sample describing how long the user has been idle.
 */
namespace SyveTor.App.Services;

public interface IUserIdleTimeProvider
{
    UserIdleSample GetUserIdleSample();
}
