/*
 * Contract for asking the user a yes/no question with a message and title.
 */
using System.Threading.Tasks;

namespace PelvaZo.Domain.Interfaces;
public interface IConfirmationDialogService
{
    Task<bool> ConfirmAsync(string message, string title);
}
