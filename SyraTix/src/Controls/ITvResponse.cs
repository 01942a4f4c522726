/*
 * Result of a TV query: a success flag plus an untyped result object.
 */
namespace SyraTix.Controls
{
    public interface ITvResponse
    {
        bool IsSuccess();
        object GetResult();
    }
}
