using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZalraRix.Istemci.ViewModels;

/// <summary>
/// MVVM sözleşmesi — <f>INotifyPropertyChanged</f> + helper'lar.
/// <f>Dispatcher</f>'a dokunmaz; thread yönetimi çağıranlara aittir.
/// </summary>
public abstract class ViewModelTabani : INotifyPropertyChanged
{
   public event PropertyChangedEventHandler? PropertyChanged;

   /// <summary>
   /// With no argument the caller's member name is used; an explicit null or empty name tells WPF
   /// bindings that all properties changed.
   /// </summary>
   protected void Bildir([CallerMemberName] string? ad = null) =>
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));

   /// <summary>
   /// Backing field'ı günceller; alan değişirse <f>PropertyChanged</f>
   /// yayınlar. Geriye <c>true</c> dönerse property değişti demektir.
   /// </summary>
   protected bool Ata<T>(ref T alan, T deger, [CallerMemberName] string? ad = null)
   {
      // Equal values return false without raising the event, so re-setting a property never
      // triggers binding refreshes or loops.
      if (EqualityComparer<T>.Default.Equals(alan, deger)) return false;
      alan = deger;
      Bildir(ad);
      return true;
   }
}
