/*
 * Applies protocol InputEvents one at a time and can reset held modifier state.
 */
using Scry.Core.Protocol;
namespace Scry.Core.Platform
{
    public interface IInputInjector
    {
        void Handle(InputEvent ev);
        void ResetModifiers();
    }
}
