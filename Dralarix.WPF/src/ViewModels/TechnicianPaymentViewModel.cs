/*
 * Backs the payment dialog for one technician. Initialize copies the technician's id, name and
 * balance and prefills the amount. Confirm records the payment under the session's user name and
 * raises CloseRequested with true; Cancel raises it with false. When the payment fails, the dialog
 * stays open and shows ErrorMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
namespace Dralarix.WPF.ViewModels;
public partial class TechnicianPaymentViewModel : ObservableObject
{
    private readonly ITechnicianAccountService _accounts;
    private readonly IUserSession _session;
    private int _technicianId;

    [ObservableProperty]
    private string _technicianName = string.Empty;

    [ObservableProperty]
    private decimal _balance;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemainingAfter))]
    private decimal _amount;

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isBusy;

    public event EventHandler<bool>? CloseRequested;

    public TechnicianPaymentViewModel(ITechnicianAccountService accounts, IUserSession session)
    {
        _accounts = accounts;
        _session = session;
    }

    /// <summary>
    /// For example, a balance of 100000 and an amount of 30000 leave 70000. Changes to Amount
    /// announce this; Balance changes do not, so Initialize announces it explicitly.
    /// </summary>
    public decimal RemainingAfter => Balance - Amount;

    public void Initialize(TechnicianSummary technician)
    {
        _technicianId = technician.Id;
        TechnicianName = technician.Name;
        Balance = technician.Balance;
        // An overpaid technician, whose balance is negative, starts with an amount of 0 rather
        // than a negative one.
        Amount = Math.Max(0m, technician.Balance);
        OnPropertyChanged(nameof(RemainingAfter));
    }

    [RelayCommand]
    private void PayAll() => Amount = Math.Max(0m, Balance);

    private bool CanConfirm() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        ErrorMessage = null;
        // While busy, CanConfirm disables the command, so a second submit cannot start during a
        // pending one.
        IsBusy = true;
        try
        {
            await _accounts.PayAsync(_technicianId, Amount, Notes, _session.UserName);
            // Reached only after PayAsync succeeds.
            CloseRequested?.Invoke(this, true);
        }
        catch (BusinessRuleException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = "تعذر تسجيل التسديد: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
