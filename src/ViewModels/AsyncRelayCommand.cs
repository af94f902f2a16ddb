/*
 * ICommand over an async delegate. An exception from the task goes to OnError instead of escaping
 * the async void Execute. CanExecuteChanged is raised only when RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace TikTokLiveAssistant.ViewModels;

/// <summary>异步命令：异常交给 OnError。</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>任务抛出的异常交给它；为空时异常被吞掉。</summary>
    public Action<Exception>? OnError { get; set; }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public async void Execute(object? parameter)
    {
        try { await _execute(); }
        catch (Exception ex) { OnError?.Invoke(ex); }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
