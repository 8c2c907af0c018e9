/*
 * Routes defibrillator use between players and the host over one networked event channel. Clients
 * send hold or release requests to the master client, which runs them through Plugin.Service in
 * Handle and broadcasts the outcome to everyone else; on the host or in singleplayer the request
 * is handled directly. The host also pushes voice effects, shocks and animal events, and answers a
 * snapshot request by replaying each stored voice effect to the asker only. Every packet is an
 * object array of protocol tag, integer type, then a fixed payload, and Receive checks length,
 * element types, ranges and sender before acting.
 */
using System;
using System.Linq;
using Defibrillator.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Defibrillator.Mod {
    internal sealed class NetworkBridge {
        /// <summary>
        /// Sent as element 0 of every packet and compared on receipt, so packets carrying any other
        /// tag are ignored.
        /// </summary>
        const string Protocol="garbevo.defibrillator/3";
        readonly REPOLib.Modules.NetworkedEvent channel;

        /// <summary>
        /// The channel is bound to Receive here, so incoming packets are handled only after a
        /// bridge has been constructed.
        /// </summary>
        internal NetworkBridge()
            => channel=new REPOLib.Modules.NetworkedEvent(Protocol,Receive);

        /// <summary>
        /// Skips destroyed devices through Unity's implicit bool check, as well as devices that are
        /// not ready.
        /// </summary>
        internal void ResetLocalInput() {
            foreach(var item in Device.Active) {
                if(item && item.Ready) item.ResetInput();
            }
        }

        /// <summary>
        /// Type 0 is a hold and type 1 a release. The host skips the network and handles the
        /// request at once, while a client sends only the device's network id and the two actor
        /// numbers.
        /// </summary>
        internal void Send(Device device,int actor,int target,bool release) {
            if(SemiFunc.IsMasterClientOrSingleplayer()) {
                Handle(device,actor,target,release);
                return;
            }
            channel.RaiseEvent(new object[]{Protocol,release?1:0,device.NetworkId,actor,target},
                REPOLib.Modules.NetworkingEvents.RaiseMasterClient,SendOptions.SendReliable);
        }

        void Receive(EventData packet) {
            // All traffic is dropped while the plugin is missing or not operational.
            if(!Plugin.Instance||!Plugin.Instance.Operational) return;
            object[] data=packet.CustomData as object[];
            // A CustomData value that is not an object array becomes null through the as cast and
            // is rejected here with the other malformed packets.
            if(data==null||data.Length<2||!(data[0] is string protocol)||protocol!=Protocol||!(data[1] is int type)) return;
            try {
                // Voice effect pushed by the host: it must have exactly 13 elements with strings
                // capped at 256 and 64 characters, and any other sender than the master client is
                // ignored.
                if(type==3) {
                    if(data.Length!=13||!(data[2] is int target)||target<=0||!(data[3] is float pitch)
                        ||!(data[4] is double voiceAt)||!(data[5] is double shockAt)
                        ||!(data[6] is double interval)||!(data[7] is string round)||round.Length>256
                        ||!(data[8] is string token)||token.Length>64||!(data[9] is int sequence)
                        ||!(data[10] is double animalAt)||!(data[11] is double animalInterval)
                        ||!(data[12] is int animalSequence)||PhotonNetwork.MasterClient==null
                        ||packet.Sender!=PhotonNetwork.MasterClient.ActorNumber)
                        return;
                    VoiceDebuffs.Receive(target,new VoiceEffect(
                        pitch,voiceAt,shockAt,interval,round,token,sequence,animalAt,animalInterval,animalSequence));
                    return;
                }
                if(type==6) {
                    // The animal index must be in 0 to 3 and the time finite.
                    if(data.Length!=7||!(data[2] is int target)||target<=0||!(data[3] is string token)
                        ||token.Length>64||!(data[4] is int sequence)||sequence<=0||!(data[5] is int animal)
                        ||animal<0||animal>=4||!(data[6] is double at)
                        ||double.IsNaN(at)||double.IsInfinity(at)
                        ||PhotonNetwork.MasterClient==null||packet.Sender!=PhotonNetwork.MasterClient.ActorNumber)
                        return;
                    VoiceDebuffs.Animal(target,token,sequence,animal,at);
                    return;
                }
                if(type==5) {
                    // NaN is tested separately because every comparison with NaN is false and
                    // would slip past the range checks. For example, strength NaN fails neither
                    // strength<0 nor strength>10.
                    if(data.Length!=9||!(data[2] is int target)||target<=0||!(data[3] is string token)
                        ||token.Length>64||!(data[4] is int sequence)||sequence<=0
                        ||!(data[5] is float strength)||!(data[6] is float seconds)
                        ||!(data[7] is float yaw)||!(data[8] is bool tumble)
                        ||float.IsNaN(strength)||strength<0||strength>10
                        ||float.IsNaN(seconds)||seconds<.1f||seconds>2
                        ||float.IsNaN(yaw)||Math.Abs(yaw)>180
                        ||PhotonNetwork.MasterClient==null||packet.Sender!=PhotonNetwork.MasterClient.ActorNumber)
                        return;
                    VoiceDebuffs.Shock(target,token,sequence,strength,seconds,yaw,tumble);
                    return;
                }
                if(type==4) {
                    // Only the host answers, and only to a sender who is in the current room. The
                    // reply options target that sender alone.
                    if(data.Length!=2||!SemiFunc.IsMasterClientOrSingleplayer()
                        ||PhotonNetwork.CurrentRoom?.GetPlayer(packet.Sender)==null) return;
                    var options=new RaiseEventOptions{TargetActors=new[]{packet.Sender}};
                    foreach(var entry in VoiceDebuffs.Effects) SendVoice(entry.Key,entry.Value,options);
                    return;
                }
                if(type==2) {
                    // The outcome must be a defined Outcome value and the battery must lie between
                    // 0 and 100. If no ready device has the given id, the feedback is silently
                    // dropped.
                    if(data.Length!=7||!(data[2] is int id)||!(data[3] is int actor)
                        ||!(data[4] is int outcome)||!(data[5] is float progress)
                        ||!(data[6] is int battery)
                        ||!Enum.IsDefined(typeof(Outcome),outcome)||float.IsNaN(progress)
                        ||float.IsInfinity(progress)||battery<0||battery>100
                        ||PhotonNetwork.MasterClient==null
                        ||packet.Sender!=PhotonNetwork.MasterClient.ActorNumber) return;
                    var target=Device.Active.FirstOrDefault(item=>item&&item.Ready&&item.NetworkId==id);
                    if(target) target.Feedback(actor,(Outcome)outcome,progress,battery);
                    return;
                }
                // Only hold (0) and release (1) remain, and they are acted on only by the host.
                if(type!=0&&type!=1) return;
                if(data.Length!=5||!(data[2] is int itemId) || !(data[3] is int operatorId)
                    || !(data[4] is int patientId) || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                var player=GameAccess.FindPlayer(operatorId);
                // The claimed operator must be owned by the sending actor, so a client can act
                // only as its own player.
                if(!player||player.photonView.OwnerActorNr!=packet.Sender) return;
                var device=Device.Active.FirstOrDefault(item=>item&&item.Ready&&item.NetworkId==itemId);
                if(device) Handle(device,operatorId,patientId,type==1);
            } catch(Exception error) {
                // Any failure while handling a packet cancels every active revival rather than
                // leaving one half-processed.
                Plugin.Service?.CancelAll();
                Plugin.Error("Defibrillator request failed; active revivals cancelled. "+error);
            }
        }

        /// <summary>
        /// Runs on the host only. The battery is synced before the service computes the result so
        /// the charge it returns reflects the device's state.
        /// </summary>
        void Handle(Device device,int actor,int target,bool release) {
            if(Plugin.Service==null||!device.Ready) return;
            device.SyncHostBattery();
            var result=release?Plugin.Service.Release(actor,device.Id):Plugin.Service.Hold(actor,device.Id,target);
            // On a revival the device battery takes the returned charge. If the aftereffects fail,
            // the error is only logged, and the revival and feedback still go ahead.
            if(result.Outcome==Outcome.Revived) {
                device.Battery.SetBatteryLife(result.Charge);
                try { VoiceDebuffs.Revived(target); }
                catch(Exception error) { Plugin.Error("Revival succeeded, but aftereffects could not be applied. "+error); }
                Plugin.LogInfo("Revival completed: operator="+actor+", target="+target+", battery="+result.Charge);
            }
            // The host applies feedback locally, then sends it as type 2 with progress cast to
            // float, matching the float check in Receive.
            device.Feedback(actor,result.Outcome,(float)result.Progress,result.Charge);
            if(SemiFunc.IsMultiplayer())
                channel.RaiseEvent(new object[]{Protocol,2,device.NetworkId,actor,(int)result.Outcome,(float)result.Progress,
                    result.Charge},
                    REPOLib.Modules.NetworkingEvents.RaiseOthers,SendOptions.SendReliable);
        }

        /// <summary>
        /// Element order must match the 13-element layout checked for type 3 in Receive. Null
        /// options broadcast to all other players, while the snapshot reply passes options that
        /// target the requester only.
        /// </summary>
        internal void SendVoice(int target,VoiceEffect effect,RaiseEventOptions options=null) {
            if(!SemiFunc.IsMultiplayer()) return;
            channel.RaiseEvent(new object[]{Protocol,3,target,effect.Pitch,effect.VoiceExpiresAt,effect.NextShockAt,effect.ShockInterval,effect.Round,
                effect.Token,effect.Sequence,effect.NextAnimalAt,effect.AnimalInterval,effect.AnimalSequence},
                options??REPOLib.Modules.NetworkingEvents.RaiseOthers,SendOptions.SendReliable);
        }
        /// <summary>
        /// The host answers with one type 3 packet per stored effect.
        /// </summary>
        internal void RequestVoiceSnapshot()
            => channel.RaiseEvent(new object[]{Protocol,4},
                REPOLib.Modules.NetworkingEvents.RaiseMasterClient,SendOptions.SendReliable);
        /// <summary>
        /// Does nothing in singleplayer, where there is no one to inform.
        /// </summary>
        internal void SendShock(int target,string token,int sequence,float strength,float seconds,
            float yaw,bool tumble) {
            if(SemiFunc.IsMultiplayer())
                channel.RaiseEvent(new object[]{Protocol,5,target,token,sequence,strength,seconds,yaw,tumble},
                    REPOLib.Modules.NetworkingEvents.RaiseOthers,SendOptions.SendReliable);
        }
        internal void SendAnimal(int target,string token,int sequence,int animal,double at) {
            if(SemiFunc.IsMultiplayer())
                channel.RaiseEvent(new object[]{Protocol,6,target,token,sequence,animal,at},
                    REPOLib.Modules.NetworkingEvents.RaiseOthers,SendOptions.SendReliable);
        }
    }
}
