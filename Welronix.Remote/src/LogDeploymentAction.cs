/*
 * Deployment action codes in the 4000 block: deployments from 4000, targets from 4100, sources
 * from 4200, and General at 4299. NotUsed is zero.
 */
namespace Welronix.Remote
{
  public enum LogDeploymentAction
  {
    NotUsed = 0,
    DeploymentCreate = 4000,
    DeploymentStart = 4001,
    DeploymentStop = 4002,
    DeploymentRestart = 4003,
    DeploymentSent = 4004,
    DeploymentStatus = 4005,
    DeploymentScheduled = 4006,
    DeploymentRemove = 4007,
    DeploymentModified = 4008,

    DeploymentTargetAdd = 4100,
    DeploymentTargetRemove = 4101,
    DeploymentTargetStatus = 4102,
    DeploymentTargetRestart = 4103,

    DeploymentSourceAdd = 4200,
    DeploymentSourceRemove = 4201,
    DeploymentSourceUpdate = 4202,

    General = 4299
  }
}
