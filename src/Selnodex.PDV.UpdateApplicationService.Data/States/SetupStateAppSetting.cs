namespace Selnodex.PDV.UpdateApplicationService.Data.States
{
    /// <summary>
    /// The form has put the garage code into the context.
    /// </summary>
    public class SetupStateAppSetting : SetupState
    {
        public override void Handle(SetupContext context)
        {
            ChangeState(context, new SetupStateFinish());
        }
    }
}
