namespace Selnodex.PDV.UpdateApplicationService.Data.States
{
    /// <summary>
    /// The form has put the service's name and folder into the context.
    /// </summary>
    public class SetupStateConfiguration : SetupState
    {
        public override void Handle(SetupContext context)
        {
            ChangeState(context, new SetupStateConnectionString());
        }
    }
}
