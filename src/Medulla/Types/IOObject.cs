/*
 * Base type for objects the script engine registers: UI hooks that do nothing until overridden, a
 * name, a timeout value and a reflected list of methods.
 */
using CycleGUI;
using System.Linq;
using System.Reflection;

namespace Medulla.Types
{
    public interface IOObjectSerializer
    {
        public byte[] serialize(object target);
    }
    public class IOObject
    {
        public virtual void OpenUI(Terminal terminal)
        {

        }
        public virtual void SwitchTerminal(Terminal newTerminal)
        {

        }
        public virtual void CloseUI()
        {

        }
        public string Name = null;
        public float TimeoutThreshold = 500;

        /// <summary>
        /// Lists public methods declared on the runtime type itself, excluding inherited ones and
        /// special-name members such as property accessors.
        /// </summary>
        [System.ComponentModel.Category("Methods")]
        [System.ComponentModel.Description("A list of methods")]
        public string[] Methods => GetType().GetTypeInfo().DeclaredMethods
                .Where(info => info.IsPublic && !info.IsSpecialName).Select(info => info.Name).ToArray();
    }
}
