using System;
using System.Windows.Input;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// 利用对象的指令Command来封装事件的调用
    /// </summary>
    public class DelegateCommand: ICommand
    {
        /// <summary>
        /// 构造一个指令
        /// </summary>
        /// <param name="command"></param>
        public DelegateCommand(Action<object> command, Func<object, bool> canExecute = null)
        {
            // A null command is rejected here, so every constructed command has an action.
            // canExecute may stay null.
            G_Execute = command ?? throw new ArgumentNullException("command");
            G_canExecute = canExecute;
        }

        /// <summary>
        /// 执行
        /// </summary>
        private Action<object> G_Execute { get; set; }

        /// <summary>
        /// 判断是否可以执行
        /// </summary>
        private Func<object, bool> G_canExecute { get; set; }

        #region ICommand接口的实现 
        /// <summary>
        /// 是否允许执行
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// 是否允许执行
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool CanExecute(object parameter)
        {
            //关联事件的判断形式
            if (G_canExecute != null)
            {
                // Without a predicate the command is always enabled. Bound controls ask again only
                // when RaiseCanExecuteChanged fires, because CanExecuteChanged is not hooked to
                // CommandManager.
                return G_canExecute(parameter);
            }

            //如果事件当中不存在判断则直接返回
            return true;
        }
         
        /// <summary>
        /// 继承接口命令
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object parameter)
        {
            //执行如果执行声明不为空则继续执行
            if (G_Execute != null)
            {
                G_Execute(parameter);
            }
        } 
        #endregion

        /// <summary>
        /// 属性安全引发事件
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // Call this after any state read by the predicate changes; otherwise bound controls
            // keep their old enabled state.
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
