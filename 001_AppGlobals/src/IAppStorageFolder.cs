/*
 * Abstracts an application data folder as just its file-system path.
 */
namespace AppGlobals;

public interface IAppStorageFolder
{
    public string Path { get; }
}
