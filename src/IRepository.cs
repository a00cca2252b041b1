/*
 * Abstracts fetching the bytes at a path, given an integer maximum and a cancellation token.
 */
namespace AvalonLauncher
{
    public interface IRepository {byte[] Get(string path,int maximum,System.Threading.CancellationToken cancel);}
}
