using System.Threading.Tasks;

namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// A dialog view model; it ends itself by setting a result on <see cref="Completion"/>.
    /// </summary>
    public interface IDialog
    {
        TaskCompletionSource<DialogResult> Completion { get; set; }
    }
}
