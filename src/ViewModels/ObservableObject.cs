/*
 * Provides the base for bindable view models, which raise PropertyChanged through Set, and a
 * command that wraps delegates for WPF controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace Lotr.Updater.ViewModels;

// The smallest possible MVVM base: a change notification and a Set helper.
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // An equal value returns false without raising, so storing the same value again triggers
        // no refresh. The name comes from the calling property through CallerMemberName.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object> _run;
    private readonly Func<object, bool> _can;

    public RelayCommand(Action<object> run, Func<object, bool> can = null)
    {
        _run = run;
        _can = can;
    }

    /// <summary>
    /// Wraps the parameterless delegates so they ignore the command parameter. A null can stays
    /// null, so CanExecute then always returns true.
    /// </summary>
    public RelayCommand(Action run, Func<bool> can = null)
        : this(_ => run(), can == null ? (Func<object, bool>)null : _ => can())
    {
    }

    public event EventHandler CanExecuteChanged
    {
        // Forwarding to RequerySuggested lets WPF query CanExecute again on its own input events,
        // so nothing raises this event directly.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter) => _can == null || _can(parameter);
    public void Execute(object parameter) => _run(parameter);
}
