// Stand-in for the billing service (UnityEngine.Purchasing). It answers unpaid: every purchase
// ends in OnPurchaseFailed with PaymentDeclined, and no product of the store ever has a receipt.
// Only the members that the game's scripts call are here.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        Consumable,
        NonConsumable,
        Subscription
    }

    public enum PurchaseProcessingResult
    {
        Complete,
        Pending
    }

    public enum PurchaseFailureReason
    {
        PaymentDeclined
    }

    public enum InitializationFailureReason
    {
        PurchasingUnavailable,
        NoProductsAvailable,
        AppNotKnown
    }

    public class StandardPurchasingModule
    {
        private static readonly StandardPurchasingModule _instance = new StandardPurchasingModule();

        private StandardPurchasingModule()
        {
        }

        public static StandardPurchasingModule Instance()
        {
            return _instance;
        }
    }

    public class ConfigurationBuilder
    {
        private readonly List<ProductDefinition> _products = new List<ProductDefinition>();

        private ConfigurationBuilder()
        {
        }

        internal List<ProductDefinition> Products
        {
            get { return _products; }
        }

        public static ConfigurationBuilder Instance(StandardPurchasingModule module)
        {
            return new ConfigurationBuilder();
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            _products.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            // The store-specific id always equals the product id here; the real builder can take a
            // different id per store.
            storeSpecificId = id;
            this.type = type;
        }

        public string id { get; private set; }
        public string storeSpecificId { get; private set; }
        public ProductType type { get; private set; }
    }

    public class Product
    {
        // A store product; tests may construct a purchased one (hasReceipt true) themselves.
        public Product(string id, ProductType type, bool hasReceipt)
        {
            definition = new ProductDefinition(id, type);
            // Always true here; in the billing service it depends on whether the store offers the
            // product.
            availableToPurchase = true;
            this.hasReceipt = hasReceipt;
        }

        public ProductDefinition definition { get; private set; }
        public bool availableToPurchase { get; private set; }
        public bool hasReceipt { get; private set; }
    }

    public class ProductCollection
    {
        private readonly List<Product> _products;

        internal ProductCollection(List<Product> products)
        {
            _products = products;
        }

        public Product WithID(string id)
        {
            return _products.Find(p => p.definition.id == id);
        }
    }

    public class PurchaseEventArgs
    {
        public PurchaseEventArgs(Product purchasedProduct)
        {
            this.purchasedProduct = purchasedProduct;
        }

        public Product purchasedProduct { get; private set; }
    }

    public interface IExtensionProvider
    {
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
    }

    public interface IStoreListener
    {
        void OnInitializeFailed(InitializationFailureReason error);
        /// <summary>
        /// This stub never calls it. The billing service calls it for each successful purchase,
        /// including ones left unfinished from an earlier run.
        /// </summary>
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
    }

    public static class UnityPurchasing
    {
        // Calls the listener's OnInitialized at once with the builder's products, none of them owned.
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            var products = new List<Product>();
            foreach (var definition in builder.Products)
            {
                products.Add(new Product(definition.id, definition.type, false));
            }
            // OnInitializeFailed is never called here; the billing service calls it when
            // purchasing is unavailable or no products are available.
            listener.OnInitialized(new StoreController(listener, products), new ExtensionProvider());
        }

        private class ExtensionProvider : IExtensionProvider
        {
        }

        private class StoreController : IStoreController
        {
            private readonly IStoreListener _listener;

            public StoreController(IStoreListener listener, List<Product> products)
            {
                _listener = listener;
                this.products = new ProductCollection(products);
            }

            public ProductCollection products { get; private set; }

            // Unpaid: the payment is always declined.
            public void InitiatePurchase(Product product)
            {
                _listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
            }
        }
    }
}
