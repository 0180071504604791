/*
 * Lets a view model supply an ICommand as two assignable delegates instead of a subclass. With
 * neither delegate set, the command reports itself executable and does nothing when run.
 */
using System;
using System.Windows.Input;

namespace peldavik.windows.dzfp.Asset
{
    /// <summary>
    /// 命令基类，执行和可执行判断由调用方赋值
    /// </summary>
    public class CommandBase : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public Func<object, bool> DoCanExecute { get; set; }

        public Action<object> DoExecute { get; set; }

        public bool CanExecute(object parameter)
        {
            return DoCanExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            DoExecute?.Invoke(parameter);
        }
    }
}
