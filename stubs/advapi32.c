/*
 * Stand-in for SetServiceStatus of Windows' advapi32, which BTD200.OnStart/OnStop call through
 * DllImport("advapi32.dll") to report their state to the service control manager.
 * Windows' service control manager is not here (the host is mono-service): the status is accepted.
 * Built as libadvapi32.so beside LW_Server.exe.
 */
int SetServiceStatus(void *handle, void *serviceStatus)
{
    (void)handle;
    (void)serviceStatus;
    return 1;   /* TRUE */
}
