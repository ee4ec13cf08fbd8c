namespace ValnoZa.Viewer.Setup;
internal interface IHostLifecycle { void Quiesce(); void BeforeRollback(string snapshot); void AfterRollback(string snapshot); void FinishUninstall(string snapshot); }
