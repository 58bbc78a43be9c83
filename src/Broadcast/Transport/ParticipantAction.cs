/*
 * Lists the actions a teacher can apply to a participant's chat, microphone and assistant role.
 */
namespace LansaLin.Broadcast.Transport;
public enum ParticipantAction { AllowChat, RestrictChat, InviteMicrophone, EndMicrophone, AppointAssistant, RemoveAssistant }
