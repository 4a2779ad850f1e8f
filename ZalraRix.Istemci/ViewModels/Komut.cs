/*
 * Two ICommand wrappers around delegates: Komut runs an action synchronously and asks an optional
 * predicate for CanExecute, raising CanExecuteChanged only when DurumuYenile is called.
 * ZamanUyumsuzKomut awaits a task-returning delegate, reports itself unavailable while running,
 * and raises the event at the start and end of each run.
 */
using System.Windows.Input;

namespace ZalraRix.Istemci.ViewModels;

/// <summary>
/// Senkron <f>ICommand</f> uygulaması — async olmayan basit işlemler için.
/// Async için <see cref="ZamanUyumsuzKomut"/> kullan.
/// </summary>
public sealed class Komut : ICommand
{
   private readonly Action<object?> _calistir;
   private readonly Func<object?, bool>? _yapilabilir;

   public Komut(Action<object?> calistir, Func<object?, bool>? yapilabilir = null)
   {
      _calistir = calistir;
      _yapilabilir = yapilabilir;
   }

   /// <summary>
   /// A null predicate stays null, so CanExecute falls back to true instead of wrapping a missing
   /// function.
   /// </summary>
   public Komut(Action calistir, Func<bool>? yapilabilir = null)
      : this(_ => calistir(), yapilabilir is null ? null : _ => yapilabilir()) { }

   public event EventHandler? CanExecuteChanged;

   public bool CanExecute(object? parameter)
      => _yapilabilir?.Invoke(parameter) ?? true;

   public void Execute(object? parameter) => _calistir(parameter);

   public void DurumuYenile() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Asenkron <f>ICommand</f> — UI thread bloklamasız, exception'lar
/// yakalanır ve hata geri çağrısına iletilir. Komut
/// çalışması boyunca <f>CanExecute</f> = false'tür (çakışma önlenir).
/// </summary>
public sealed class ZamanUyumsuzKomut : ICommand
{
   private readonly Func<object?, Task> _calistir;
   private readonly Action<Exception>? _hata;
   private bool _calisiyor;

   public ZamanUyumsuzKomut(Func<object?, Task> calistir, Action<Exception>? hata = null)
   {
      _calistir = calistir;
      _hata = hata;
   }

   public ZamanUyumsuzKomut(Func<Task> calistir, Action<Exception>? hata = null)
      : this(_ => calistir(), hata) { }

   public event EventHandler? CanExecuteChanged;

   public bool CanExecute(object? parameter) => !_calisiyor;

   public async void Execute(object? parameter)
   {
      // The flag is set before the event fires, so listeners that re-query CanExecute already see
      // false.
      _calisiyor = true;
      CanExecuteChanged?.Invoke(this, EventArgs.Empty);
      try
      {
         // Resuming on the captured context makes the error callback and the finally block run
         // there.
         await _calistir(parameter).ConfigureAwait(true);
      }
      catch (OperationCanceledException)
      {
         // Kullanıcı iptal etmiş — sessizce çık.
      }
      catch (Exception ex)
      {
         // With no callback, the exception is caught and not rethrown from this async void method.
         _hata?.Invoke(ex);
      }
      finally
      {
         _calisiyor = false;
         CanExecuteChanged?.Invoke(this, EventArgs.Empty);
      }
   }
}
