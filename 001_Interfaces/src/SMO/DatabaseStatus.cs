/*
 * Database states read from the SMO Status property; SQLServer.Initialize compares against
 * RecoveryPending and Recovering to skip those databases.
 */
namespace ZalteTra {
	public enum DatabaseStatus {
		Normal = 1,
		Restoring = 2,
		RecoveryPending = 4,
		Recovering = 8,
		Suspect = 16,
		Offline = 32,
		Inaccessible = 62,
        Standby = 64,
        Shutdown = 128,
        EmergencyMode = 256,
        AutoClosed = 512
	}
}
