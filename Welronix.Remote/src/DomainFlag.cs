/*
 * Per-domain feature switches as [Flags] bits from 0x01 to 0x10000. None is zero, NOT_USED holds
 * 0x01, and no member takes 0x4000.
 */
using System;

namespace Welronix.Remote
{
  [Flags]
  public enum DomainFlag
  {
    None = 0,
    NOT_USED = 0x01,
    AllowCredentialsRegistration = 0x02,
    VirtualUsers = 0x04,
    Mailboxes = 0x08,
    DeviceNeedsCredentials = 0x10,
    DeviceNeedsPin = 0x20,
    DeviceNeedsAccept = 0x40,
    DeviceDisplayMessage = 0x80,
    AccountLock = 0x100,
    Location = 0x200,
    MailboxWhiteList = 0x400,
    MailboxBlackList = 0x800,
    ScepPassword = 0x1000,
    DeploymentsEnabled = 0x2000,
    DocumentsEnabled = 0x8000,
    SelfserviceEnable = 0x10000
  }
}
