/*
 * Starts the WPF application manually on an STA thread: it registers process-wide handlers for
 * unhandled and unobserved task exceptions, then creates App and runs its dispatcher loop.
 * Exceptions escaping on the main thread are shown in a message box. The task handler also marks
 * exceptions as observed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace BrivoBex
{
    public static class Program
    {

        /// <summary>
        /// WPF needs an STA UI thread, or creating App throws.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // The handlers are subscribed first, so errors on other threads during App startup are
            // also reported.
            try
            {
                // 捕获非 UI 线程的普通C#异常
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                // 捕获未被观察到的后台 Task 异常（最容易被静默丢弃的异步异常）
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                // 启动 WPF 主程序
                App app = new App();
                app.InitializeComponent();
                // Run blocks until the application shuts down.
                app.Run();
            }
            catch (Exception ex)
            {
                // 万一连核心框架都挂在初始化阶段
                MessageBox.Show($"捕获到异常：{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // 这个只能提示错误，因为抛出这个事件通常意味着CLR即将退出或已经彻底不稳定
            if (e.ExceptionObject is Exception ex)
            {
                // Thrown objects that are not Exception instances produce no message.
                MessageBox.Show($"捕获到非 UI 线程（或域层面）未处理异常: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // 这个事件对应抛出了异常但没有在代码中进行wait或other处理的异步任务

            // e.SetObserved()的作用是告诉.NET：“这个异常我已经观察到了，请勿崩溃主程序”。
            foreach (var ex in e.Exception.Flatten().InnerExceptions)
            {
                MessageBox.Show($"捕获到 Task 异步任务未观察到的异常: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            e.SetObserved();
        }

    }
}
