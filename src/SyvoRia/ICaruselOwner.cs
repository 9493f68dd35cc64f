/*
 * Defines two paired roles. A buddy handles key down and up events and is handed an owner through
 * SetCaruselOwner. The owner exposes key invocation and focus.
 */
namespace SyvoRia
{
	public interface ICaruselBuddy
	{
		void OnCaruselKeyDown( System.Windows.Forms.KeyEventArgs e );
		void OnCaruselKeyUp( System.Windows.Forms.KeyEventArgs e );
		void SetCaruselOwner( ICaruselOwner owner );
	}

	public interface ICaruselOwner
	{
		void InvokeKeyDown( System.Windows.Forms.KeyEventArgs e );
		void InvokeKeyUp( System.Windows.Forms.KeyEventArgs e );
		void SetFocus();
	}

}
