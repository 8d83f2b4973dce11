using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler
{
	/// <summary>
	/// Shared base for wizard steps: it runs a step interactively through the action center or
	/// automatically, and reports the next state through a task.
	/// </summary>
	public abstract class LoginHandler<T> : ILoginHandler where T : ILoginAction, new()
	{
		protected readonly IActionCenterProvider ActionCenter;

		private TaskCompletionSource<LoginHandlerResult> _taskSource;

		private readonly T _consumerAction;
		private bool _autoStartOngoing;

		protected abstract bool CanAutoLogin(bool allowAutoLogin);

		protected abstract void HandleInput(T action);
		protected abstract void HandleCancel(T action);

		protected abstract void DefaultActionData(T action);
		protected abstract string AutoLoginText(T action);

		protected abstract void RemoveErrorMessages(T action);

		public virtual LoginState StateToFixPrerequisites => LoginState.ControllerUrl;

		protected LoginHandler(T action, IActionCenterProvider actionCenter)
		{
			_consumerAction = action;
			ActionCenter = actionCenter;
			_taskSource = new TaskCompletionSource<LoginHandlerResult>();
		}

		/// <summary>
		/// Uses a fresh T from the parameterless constructor that the new() constraint requires.
		/// </summary>
		protected LoginHandler(IActionCenterProvider actionCenter)
		{
			_consumerAction = new T();
			ActionCenter = actionCenter;
			_taskSource = new TaskCompletionSource<LoginHandlerResult>();
		}

		/// <summary>
		/// Allows automatic login in a specific login handler if conditions are met. 
		/// </summary>
		/// <param name="loginResult">At the end of the operation the output will contain the result
		/// of the AutoLogin</param>
		/// <param name="allowAutoLogin">Allow the automatic login operation</param>
		/// <param name="displayAction">Whether or not display information about the operation that occured
		/// during the automatic login</param>
		/// <returns>Returns true if the operation was actually completed otherwise false. If the operation fails, 
		/// loginResult will be null, otherwise will contain the result of the AutoLogin operation</returns>
		public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false)
		{
			// Wizard is not used on auto login
			_consumerAction.WizardEnabled = false;
			loginResult = null;

			// Returns false without touching the task, so the caller can fall back to Start.
			if (!CanAutoLogin(allowAutoLogin))
			{
				Log.Debug("Autologin not possible");
				return false;
			}

			// While this is set, RequestNewInput shows nothing unless authenticating is true, so a
			// failing automatic step does not prompt the user.
			_autoStartOngoing = true;
			DefaultActionData(_consumerAction);

		    if (displayAction)
		    {
		        RequestNewInput(_consumerAction, true);
		    }

			// This is just a 'fancy' message that the user sees very soon,
			// it may get changed to an error message right after.
			ActionCenter.StatusMessage = AutoLoginText(_consumerAction);

			HandleInput(_consumerAction);
			_autoStartOngoing = false;

		    if (!displayAction)
		    {
		        RemoveErrorMessagesInternal(_consumerAction);
		    }

            // The task is still open when HandleInput asked for new input instead of calling
            // Finish.
            if (!_taskSource.Task.IsCompleted)
			{
				Log.Debug($"Task could not complete on autologin");
				return false;
			}

			loginResult = _taskSource.Task.Result;
			Log.Debug($"Task completed on autologin with next state '{loginResult}'");

			return true;
		}

		public virtual void CheckPrerequisites()
		{
			// Nothing to do in default implementation
		}

		public Task<LoginHandlerResult> Start(ErrorMessage errorMessage = null)
		{
			Log.Info($"User input required for '{GetType().Name}'.");
			_consumerAction.ErrorMessage = errorMessage;
			DefaultActionData(_consumerAction);

			// DefaultActionData may already have called Finish, so the completed task is returned
			// without registering handlers or showing the step.
			if (_consumerAction.GotoAuthentication)
			{
				// Oops... some control object set the default action data to go directly
				// to authentication. Provider initial data wants this!
				return _taskSource.Task;
			}

			// Handlers are attached on each Start and detached in Finish; starting again without
			// Finish would attach them twice.
			_consumerAction.OnUserInput += HandleInputLoginAction;
			_consumerAction.OnCancel += HandleCancelLoginAction;

			RequestNewInput(_consumerAction);

			return _taskSource.Task;
		}


		/// <summary>
		/// After extending providers, or setting up the UI as needed, you can use Process() to 
		/// restart the authentication flow with what the user has inputted. 
		/// </summary>
		/// <returns></returns>
		public Task<LoginHandlerResult> Process()
		{
			RemoveErrorMessagesInternal(_consumerAction);
			// A new task source is needed because the previous one was completed with
			// NeedsProcessing by RequireProcessing.
			_taskSource = new TaskCompletionSource<LoginHandlerResult>();
			HandleInput(_consumerAction);

			return _taskSource.Task;
		}

		private void HandleInputLoginAction()
		{
			if (_consumerAction.GotoControllerUrl)
			{
				Log.Debug("GotoControllerUrl");

				Finish(new LoginHandlerResult(LoginState.ControllerUrl));
			}
			else if (_consumerAction.GotoProvider)
			{
				Log.Debug("GotoIdentityProvider");

				Finish(new LoginHandlerResult(LoginState.IdentityProvider));
			}
			else
			{
				Log.Debug("Process new action data");

				RequestNewInput(_consumerAction, true);
				RequireProcessing();
			}
		}

		protected void RequireProcessing()
		{
			// SetResult throws if the task is already complete, unlike TrySetResult in Finish.
			_taskSource.SetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
		}

		private void HandleCancelLoginAction()
		{
			Log.Debug("Process cancel for action");
			RequestNewInput(_consumerAction, true);
			HandleCancel(_consumerAction);
		}

		public void Finish(LoginState state)
		{
			Finish(new LoginHandlerResult(state));
		}

		protected void Finish(LoginHandlerResult result)
		{
			Log.Debug($"Finish handler with new state '{result.LoginState}'");
			_consumerAction.OnUserInput -= HandleInputLoginAction;
			_consumerAction.OnCancel -= HandleCancelLoginAction;

			CleanUp();
			ActionCenter.RemoveRequest(_consumerAction);
			// TrySetResult ignores a second completion, so only the first Finish result is
			// reported.
			_taskSource.TrySetResult(result);
		}

		protected virtual void CleanUp()
		{
		}

		protected void RequestNewInput(T action, bool authenticating = false)
		{
		    if (_autoStartOngoing && !authenticating)
		    {
		        Log.Debug("No action data requested because autostart is ongoing");
		        return;
		    }

		    Log.Debug("Request new data for action");
		    action.Authenticating = authenticating;
		    ActionCenter.RequestNewInput(action);
		}

		private void RemoveErrorMessagesInternal(T action)
		{
			action.ErrorMessage = null;
			RemoveErrorMessages(action);
		}
	}

	public class LoginHandlerResult
	{
		public LoginState LoginState { get; private set; }
		public ErrorMessage ErrorMessage { get; private set; }

        public LoginHandlerResult()
        {

        }

		public LoginHandlerResult(LoginState loginState)
        {
			LoginState = loginState;
		}
        
		public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage)
        {
			LoginState = loginState;
			ErrorMessage = errorMessage;
		}
	}
}
