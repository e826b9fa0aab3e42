/*
 * Raises PropertyChanged for view model properties in two ways: from a property name given as
 * text, or from a lambda such as () => EraseData whose member name is read from the expression
 * tree. Derived classes call one of the two from their setters.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// 实现通知修改
    /// </summary>
    public class NotificationObject: INotifyPropertyChanged
    {
        #region INotifyPropertyChanged 接口的实现

        /// <summary>
        /// 属性变化的事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 触发事件的通知变化
        /// </summary>
        /// <param name="action"></param>
        public void RaisedPropertyChanged<T>(Expression<Func<T>> action)
        {
            var propertyName = GetPropertyName(action);
            OnPropertyChanged(propertyName);
        }


        /// <summary>
        /// 获取用来触发事件的属性名称
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="action"></param>
        /// <returns></returns>
        private static string GetPropertyName<T>(Expression<Func<T>> action)
        {
            // The lambda body must be a plain member access; any other body, such as a method
            // call, makes this cast throw InvalidCastException.
            var expression = (MemberExpression)action.Body;
            var propertyName = expression.Member.Name;

            return propertyName;
        }

        /// <summary>
        /// 属性发生变化R安全的激活属性变化事件
        /// </summary>
        /// <param name="propertyName"></param>
        private void OnPropertyChanged(string propertyName)
        {
            // With no handler attached nothing is raised; the string path below makes the same
            // check with the null-conditional operator.
            if (PropertyChanged != null)
            {
                var args = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, args);
            }
        }

        /// <summary>
        /// 实现接口的方法
        /// </summary>
        /// <param name="propertyName">属性名</param>
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
