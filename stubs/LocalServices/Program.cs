// Local stand-in services: started by a person with
//   dotnet run --project stubs/LocalServices --urls http://127.0.0.1:5080
// and by the tests in-process on 127.0.0.1 port 0. See the README for what each part stands in for.
LocalServices.LocalServicesApp.Build(args).Run();
