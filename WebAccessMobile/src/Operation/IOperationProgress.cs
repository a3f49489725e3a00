/*
 * Contract for an operation that reports its progress as an integer.
 */
namespace Obnevio.WebAccessMobile.Operation
{
    interface IOperationProgress
    {
        int GetProgress();
    }
}
