/*
 * Shows a modal progress dialog while a unit of work runs, either on a thread-pool task or on the
 * dialog's own dispatcher, and returns the work's result or rethrows its exception once the dialog
 * closes. The work receives a report callback and a cancellation token. Reports are written to a
 * volatile field, and a 150 ms dispatcher timer copies that field into the status text. The Cancel
 * button and the window's close button only request cancellation; the dialog closes only through
 * Finish, after the work has ended.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolraZo.Revit;

/// <summary>Modal progress dialog for conversion work, optionally moved to a background task.</summary>
internal sealed class WorkProgressWindow:Window{
  readonly TextBlock status,elapsed;readonly Button cancelButton;readonly Stopwatch watch=new();readonly CancellationTokenSource cancellation=new();
  string latest="Starting"; bool finished;
  WorkProgressWindow(string title){
    Layout.Style(this,"SolraZo | "+title,560,250);MinWidth=520;MinHeight=230;ResizeMode=ResizeMode.NoResize;
    var panel=new StackPanel{Margin=new(24)};Content=panel;
    var heading=Layout.Text(title,18);heading.FontWeight=FontWeights.SemiBold;panel.Children.Add(heading);
    status=Layout.Text(latest);panel.Children.Add(status);
    elapsed=Layout.Text("",12);elapsed.Foreground=System.Windows.Media.Brushes.DimGray;panel.Children.Add(elapsed);
    cancelButton=Layout.Button("Cancel");cancelButton.HorizontalAlignment=HorizontalAlignment.Left;
    // Cancelling disables the button and fixes the status on a cancelling message, but the work
    // stops only when it observes the token.
    cancelButton.Click+=(_,_)=>{cancellation.Cancel();cancelButton.IsEnabled=false;latest="Cancelling after the current step…";status.Text=latest;};
    panel.Children.Add(cancelButton);
    // Any close attempt before Finish is vetoed and turned into a cancellation request, so the
    // dialog cannot disappear while the work can still write result or error.
    Closing+=(_,e)=>{if(!finished){e.Cancel=true;cancellation.Cancel();}};
  }
  void Report(string message)=>Volatile.Write(ref latest,message);
  /// <summary>
  /// Once cancellation is requested, the status keeps the cancelling message instead of the latest
  /// report. Elapsed time is shown as m:ss, so 75 seconds shows as 1:15.
  /// </summary>
  void Refresh(){if(!cancellation.IsCancellationRequested)status.Text=Volatile.Read(ref latest);elapsed.Text=$"{watch.Elapsed:m\\:ss} elapsed · {BuildInfo.Label}";}
  void Finish(){finished=true;Close();}

  public static T Run<T>(Autodesk.Revit.UI.UIApplication app,string title,bool background,Func<Action<string>,CancellationToken,T> work){
    var window=WorkflowController.Owned(new WorkProgressWindow(title),app);T result=default!;Exception? error=null;
    var timer=new DispatcherTimer(TimeSpan.FromMilliseconds(150),DispatcherPriority.Background,(_,_)=>window.Refresh(),window.Dispatcher);
    // Work starts only after the first render, so the dialog is already visible. In the inline
    // path each report refreshes the labels, pumps the dispatcher down to Background priority so
    // input such as Cancel is handled, and then throws if cancellation was requested.
    window.ContentRendered+=(_,_)=>{
      window.watch.Start();timer.Start();
      if(background)Task.Run(()=>work(window.Report,window.cancellation.Token)).ContinueWith(task=>{
        // Only the result assignment is inside the else branch, so Finish is posted on every
        // outcome. A single inner exception is unwrapped so the caller sees its own type.
        if(task.IsFaulted)error=task.Exception!.InnerExceptions.Count==1?task.Exception.InnerException:task.Exception;
        else if(task.IsCanceled)error=new OperationCanceledException();
        else result=task.Result;window.Dispatcher.BeginInvoke(new Action(window.Finish));
      });
      else window.Dispatcher.BeginInvoke(new Action(()=>{try{result=work(message=>{window.Report(message);window.Refresh();window.Dispatcher.Invoke(()=>{},DispatcherPriority.Background);window.cancellation.Token.ThrowIfCancellationRequested();},window.cancellation.Token);}catch(Exception ex){error=ex;}window.Finish();}),DispatcherPriority.Background);
    };
    // ShowDialog blocks until Finish closes the window, so result and error are final when they
    // are read below.
    window.ShowDialog();timer.Stop();window.cancellation.Dispose();
    if(error!=null){System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();}  // Preserve the original exception type for Revit's failure dialog.
    return result;
  }
}
