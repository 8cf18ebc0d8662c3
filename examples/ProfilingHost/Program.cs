// Host for the profiling generator (003): registers its components, calls the generated
// AddMediatorProfiling(), lets MiniMediator do the mediator's part for one request, one notification
// and one stream, and prints every profiling event, mapped by 006, as one JSON line.
using System.Text.Json;
using MediatorHost;
using MelneLix.Mediator.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using ProfilingHost;

using var listener = new ProfilingEventListener(dto => Console.WriteLine(JsonSerializer.Serialize(dto)));

var services = new ServiceCollection();
services.AddTransient<IRequestHandler<GetUser, string>, GetUserHandler>();
services.AddTransient(typeof(IPipelineBehavior<,>), typeof(TimingBehavior<,>));
services.AddTransient<IRequestPreProcessor<GetUser>, ValidateUser>();
services.AddTransient<IRequestPostProcessor<GetUser, string>, AuditUser>();
services.AddTransient<INotificationHandler<UserSeen>, GreetUser>();
services.AddTransient<INotificationHandler<UserSeen>, CountVisit>();
services.AddTransient<IStreamRequestHandler<ListUsers, string>, ListUsersHandler>();
services.AddMediatorProfiling();

var mediator = new MiniMediator(services.BuildServiceProvider());
await mediator.Send<GetUser, string>(new GetUser(7));
await mediator.Publish(new UserSeen(7));
await foreach (var _ in mediator.CreateStream<ListUsers, string>(new ListUsers(3)))
{
}
