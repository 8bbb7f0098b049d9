using System;

namespace Selnodex.PDV.UpdateApplicationService.Data.States
{
    public delegate void SetupStateFinishHandler(ref string logExecucao);

    public abstract class SetupState
    {
        /// <summary>
        /// Raised with a line for the checklist after each step.
        /// </summary>
        public event SetupStateFinishHandler OnSetupStateFinish;

        /// <summary>
        /// Raised when the finish step has ended, done or failed.
        /// </summary>
        public event Action OnSetupStateFinishComplete;

        #region Propriedades

        public string IP { get; set; }

        public string DatabaseName { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        #endregion

        #region Metodos

        public abstract void Handle(SetupContext context);

        /// <summary>
        /// Hands the checklist's subscribers and the connection fields on to the next state and
        /// makes it the current one.
        /// </summary>
        protected void ChangeState(SetupContext context, SetupState next)
        {
            next.OnSetupStateFinish = OnSetupStateFinish;
            next.IP = IP;
            next.DatabaseName = DatabaseName;
            next.User = User;
            next.Password = Password;

            context.State = next;
        }

        protected void Log(string logExecucao)
        {
            OnSetupStateFinish?.Invoke(ref logExecucao);
        }

        protected void Complete()
        {
            OnSetupStateFinishComplete?.Invoke();
        }

        #endregion
    }
}
