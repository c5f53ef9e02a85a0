// Stand-in front: a plain in-memory terminal that implements the front's plug-in API, loads the
// plug-in as the front does and runs a cashier's commands, one a line. Messages, notifications,
// popups and log lines go to the output, one a line, each tagged with its kind.
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text.Json;

namespace FrontHost
{
    public class Front : IOperationService, INotificationService, ILog, IViewManager
    {
        private const string PluginFile = "Get.Front.CaltaLin.dll";

        private readonly TextWriter _output;
        private readonly FrontData _data;
        private readonly Type _pluginType;
        private readonly List<Order> _orders = new();
        private readonly Dictionary<string, string> _customData = new();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen = new();
        private IFrontPlugin _plugin;
        private bool _shutdownRequested;
        private IPaymentProcessor _paymentProcessor;
        private Guid _buttonId;
        private string _buttonCaption;
        private Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> _buttonCallback;
        private string _cardSwipe;
        private Order _order;

        public Front(TextWriter output, string dataFile = null)
        {
            _output = output;
            var json = File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "front.json"));
            _data = JsonSerializer.Deserialize<FrontData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // The plug-in reads its settings from its own .dll.config, so the configuration is
            // pointed there before any of its code runs.
            var pluginPath = Path.Combine(AppContext.BaseDirectory, PluginFile);
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", pluginPath + ".config");
            _pluginType = Assembly.LoadFrom(pluginPath).GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t));
        }

        public bool Running => _plugin != null;

        /// <summary>
        /// Creates the plug-in; the licence check of the real front lies before this point.
        /// </summary>
        public void Start()
        {
            PluginContext.Initialize(this, this, this, () => _shutdownRequested = true);
            _plugin = (IFrontPlugin)Activator.CreateInstance(_pluginType);
            Print("front", $"plug-in {_pluginType.Name} loaded");
            StopIfShutDown();
        }

        public void Run(TextReader input)
        {
            string line;
            while (Running && (line = input.ReadLine()) != null)
                Execute(line.Trim());
            Stop();
        }

        public void Execute(string line)
        {
            var parts = line.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : null;
            if (_order == null && parts[0] != "new" && parts[0] != "quit")
            {
                Print("front", "no order: type new");
                return;
            }
            try
            {
                switch (parts[0])
                {
                    case "new":
                        _order = new Order { Number = _orders.Count + 1, LastChangedTerminalId = _data.TerminalId };
                        _orders.Add(_order);
                        Print("front", $"order {_order.Number} opened");
                        break;
                    case "dish":
                        var product = _data.Products.FirstOrDefault(p => p.Name == arg);
                        if (product == null)
                            Print("front", $"no product {arg}");
                        else
                            _order.ItemList.Add(new OrderProductItem { Dish = product });
                        break;
                    case "remove":
                        var item = _order.ItemList.OfType<OrderProductItem>().FirstOrDefault(i => !i.Deleted && i.Dish.Name == arg);
                        if (item == null)
                            Print("front", $"no dish {arg} in the order");
                        else
                            item.Deleted = true;
                        break;
                    case "button":
                        _cardSwipe = arg;
                        _buttonCallback?.Invoke((_order, this, this, (_buttonId, _buttonCaption, false, null)));
                        break;
                    case "screen":
                        _navigatingToPaymentScreen.OnNext((_order, null, this, this, null));
                        Print("front", "payment screen");
                        break;
                    case "add":
                        AddPayment(decimal.Parse(arg, CultureInfo.InvariantCulture));
                        break;
                    case "pay":
                        var payment = _order.PaymentList.FirstOrDefault(p => p.Status != PaymentStatus.Processed);
                        if (payment == null)
                            Print("front", "no payment to process");
                        else
                            Pay((PaymentItem)payment);
                        break;
                    case "close":
                        foreach (PaymentItem unprocessed in _order.PaymentList.Where(p => p.Status != PaymentStatus.Processed).ToList())
                            Pay(unprocessed);
                        _order.Closed = true;
                        Print("front", $"order {_order.Number} closed");
                        break;
                    case "delete":
                        var deleted = _order.PaymentList.FirstOrDefault();
                        if (deleted == null)
                            break;
                        _paymentProcessor.OnPaymentDeleting(_order, deleted, Cashier, this, null, this, null);
                        _order.PaymentList.Remove(deleted);
                        Print("front", "payment deleted");
                        break;
                    case "return":
                        if (!_order.Closed)
                        {
                            Print("front", "the order is not closed");
                            break;
                        }
                        foreach (var returned in _order.PaymentList)
                            _paymentProcessor.ReturnPayment(returned.Sum, _order.Id, returned.Type.Id, Guid.NewGuid(), null, Cashier, null, this, null);
                        Print("front", $"order {_order.Number} returned");
                        break;
                    case "show":
                        Show();
                        break;
                    case "quit":
                        Stop();
                        break;
                    default:
                        Print("front", $"unknown command {parts[0]}");
                        break;
                }
            }
            catch (Exception ex) when (ex is PaymentActionFailedException || ex is OperationCanceledException)
            {
                Print("cancelled", ex.Message);
            }
            StopIfShutDown();
        }

        private Employee Cashier => _data.Employees[0];

        private void AddPayment(decimal sum)
        {
            var type = _data.PaymentTypes.First(t => t.PaymentSystemKey == _paymentProcessor.PaymentSystemKey);
            var item = new PaymentItem { Type = type, Sum = sum };
            _order.PaymentList.Add(item);
            try
            {
                _paymentProcessor.OnPaymentAdded(_order, item, Cashier, this, null, this, null);
            }
            catch
            {
                _order.PaymentList.Remove(item);
                throw;
            }
        }

        private void Pay(PaymentItem item)
        {
            _paymentProcessor.Pay(item.Sum, _order, item, Guid.NewGuid(), null, Cashier, this, null, this, null);
            item.Status = PaymentStatus.Processed;
        }

        private void Show()
        {
            Print("order", $"{_order.Number}{(_order.Closed ? " closed" : string.Empty)}");
            foreach (OrderProductItem item in _order.ItemList)
                Print("dish", $"{item.Dish.Name} {item.ResultSum}{(item.Deleted ? " deleted" : string.Empty)}");
            foreach (var payment in _order.PaymentList)
                Print("payment", $"{payment.Type.Name} {payment.Sum} {payment.Status}");
        }

        private void Stop()
        {
            if (_plugin == null)
                return;
            _plugin.Dispose();
            _plugin = null;
            Print("front", "plug-in stopped");
        }

        private void StopIfShutDown()
        {
            if (!_shutdownRequested)
                return;
            _shutdownRequested = false;
            Stop();
        }

        private void Print(string kind, string text)
        {
            _output.WriteLine($"[{kind}] {text.Replace("\r", string.Empty).Replace('\n', ' ')}");
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            _paymentProcessor = paymentProcessor;
            Print("front", $"payment system {paymentProcessor.PaymentSystemKey} registered");
            // This stub keeps a single payment processor. Registering again replaces it, and
            // disposing any handle it returned clears whichever processor is current. The front,
            // unlike this stub, holds each registered payment system by its own key.
            return Disposable.Create(() => _paymentProcessor = null);
        }

        /// <summary>
        /// This stub keeps a single button, so a second registration replaces the first. It also
        /// drops isChecked, isEnabled and iconGeometry, so every click reports an unchecked state
        /// with no icon. In the front, by contrast, each call adds its own button.
        /// </summary>
        public (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder order, IOperationService os, IViewManager vm, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback, string iconGeometry = null)
        {
            _buttonId = Guid.NewGuid();
            _buttonCaption = caption;
            _buttonCallback = callback;
            Print("front", $"button {caption} added");
            return (_buttonId, Disposable.Create(() => _buttonCallback = null));
        }

        public void AddNotificationMessage(string message, string sender) => Print("notification", $"{sender}: {message}");

        public void AddErrorMessage(string message, string sender, TimeSpan? timeout = null) => Print("error", $"{sender}: {message}");

        public ICredentials AuthenticateByPin(string pin)
        {
            return _data.Employees.FirstOrDefault(e => e.Pin == pin) ?? throw new AuthenticationException($"No employee with PIN {pin}.");
        }

        public IReadOnlyList<IProductCategory> GetProductCategories() => _data.Categories.Select(c => new ProductCategory(c)).ToList();

        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) => _data.PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey);

        public ITerminal GetHostTerminal() => new Terminal(_data.TerminalId);

        public IOrder GetOrderById(Guid orderId) => _orders.Single(o => o.Id == orderId);

        /// <summary>
        /// The includeDeleted argument is ignored here, and no order is ever marked deleted in this
        /// stub, so only includeClosed filters. In the front, by contrast, that argument decides
        /// whether deleted orders are returned.
        /// </summary>
        public IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed) => _orders.Where(o => includeClosed || !o.Closed);

        public string TryGetCustomData(string key) => _customData.GetValueOrDefault(key);

        public bool TryRemoveCustomData(string key) => _customData.Remove(key);

        public void AddOrUpdateCustomData(string key, string value) => _customData[key] = value;

        public IEnumerable<KeyValuePair<string, string>> GetAllCustomData() => _customData.ToList();

        public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            var item = new PaymentItem { Type = paymentType, Sum = sum };
            ((Order)order).PaymentList.Add(item);
            return item;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => ((Order)order).PaymentList.Remove(paymentItem);

        public void ChangePaymentItemSum(decimal sum, decimal? originalSum, decimal? resultSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) => ((PaymentItem)paymentItem).Sum = sum;

        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;

        public void Info(string message) => Print("log info", message);

        public void Warn(string message) => Print("log warn", message);

        public void Error(string message) => Print("log error", message);

        public void ShowErrorPopup(string message) => Print("popup error", message);

        public void ShowOkPopup(string title, string message) => Print("popup", $"{title}: {message}");

        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings, string initialText, string initialBarcode)
        {
            Print("dialog", $"{title}: {hint}");
            // Where the front waits for the cashier's input, this stub answers at once. It returns
            // the swipe stored by the last button command only when the card slider is enabled,
            // and null otherwise. The initialText and initialBarcode arguments are ignored.
            return settings.EnableCardSlider && _cardSwipe != null ? new CardInputDialogResult { Track2 = _cardSwipe } : null;
        }
    }
}
