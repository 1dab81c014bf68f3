/*
 * Tracks whether the user has removed ads, using Unity IAP and a device-specific marker value
 * stored on the active user. Start registers the single non-consumable product and passes this
 * object to UnityPurchasing.Initialize. Its OnInitialized callback fills the controller fields and
 * sets the feedback flag that IsInitialized and AdsState read. RemoveAds starts a purchase.
 * ProcessPurchase, FreeThisDevice and the receipt check inside AdsState all write the same
 * RemovedAdsOffState value into UserManager.ActiveUser.AdsState and save it. AdsState reports
 * Removed when the store holds a receipt or when the user's stored value equals this device's
 * value.
 */
using System;
using System.Text;
using Assets.Lornetia.Scripts.Data;
using Assets.Utilities.Data;
using Assets.Utilities.Types.Encoded;
using UnityEngine;
using UnityEngine.Purchasing;

namespace Assets.Lornetia.Scripts.Servieces
{
    public class IapServieces : MonoBehaviour, IStoreListener
    {
        /// <summary>
        /// This id registers the product with the store builder and also looks it up later.
        /// ProcessPurchase compares it against storeSpecificId, so the store-side id has to be the
        /// same string.
        /// </summary>
        private const string RemoveAdsId = "remove_ads";
        private IStoreController _storeController;
        private IExtensionProvider _extensionProvider;
        /// <summary>
        /// Set only by OnInitialized and cleared by Start before initializing; until it is true,
        /// AdsState reports Pending.
        /// </summary>
        private bool _initializedFeedbackReceived;

        /// <summary>
        /// Holds -1 until RemovedAdsOffState first computes the device-derived value, which is then
        /// cached for the life of this object.
        /// </summary>
        private EncodedInt _removedAdsOffState = new EncodedInt(-1);

        /// <summary>
        /// Starts with an empty handler, so it can be invoked without a null check when nobody has
        /// subscribed.
        /// </summary>
        public event Action AdsRemoved = () => { };

        /// <summary>
        /// All three parts are needed; BuyProductId and the receipt check in AdsState do nothing
        /// until then.
        /// </summary>
        public bool IsInitialized
        {
            get { return _storeController != null && _extensionProvider != null && _initializedFeedbackReceived; }
        }

        public AdsStates AdsState
        {
            get
            {
                // Until the store answers, the stored user value is not consulted at all.
                // OnInitializeFailed leaves the flag false, so after a failed initialization this
                // keeps returning Pending.
                if (!_initializedFeedbackReceived)
                {
                    return AdsStates.Pending;
                }
                if (IsInitialized)
                {
                    var removesAds = _storeController.products.WithID(RemoveAdsId);
                    if (removesAds != null && removesAds.hasReceipt) // If a user reinstalls, restores a Non-Consumable.
                    {
                        // Writes and saves only when the stored value differs, so repeated reads
                        // of AdsState don't save every time.
                        if (UserManager.ActiveUser.AdsState != RemovedAdsOffState)
                        {
                            UserManager.ActiveUser.AdsState = RemovedAdsOffState;
                            UserManager.SaveData();
                        }

                        return AdsStates.Removed;
                    }
                }

                // Without a receipt, falls back to the value saved for the active user, which
                // ProcessPurchase or FreeThisDevice may have written.
                return (UserManager.ActiveUser.AdsState == RemovedAdsOffState)
                    ? AdsStates.Removed
                    : AdsStates.Active;
            }
        }

        private EncodedInt RemovedAdsOffState
        {
            get
            {
                //Generating consistently result from players device id to help avoid "free ads hacks 
                if (_removedAdsOffState == -1)
                {
                    // The device id is read as ASCII, so every byte is at most 127. Ids shorter
                    // than eight bytes get a fixed value instead.
                    var bytesId = Encoding.ASCII.GetBytes(SystemInfo.deviceUniqueIdentifier);
                    if (bytesId.Length < 8)
                    {
                        _removedAdsOffState = new EncodedInt(1337);
                    }
                    else
                    {
                        var bytes = new byte[8];
                        for (var i = 0; i < 8; i++)
                        {
                            // Integer division maps each ASCII byte into 65..128. For example, 'A'
                            // (65) gives (255 - 65) / 2 + 1 = 95 + 1 = 96.
                            bytes[i] = (byte) ((255 - bytesId[i])/2 + 1); //byte max clamp 
                        }
                        _removedAdsOffState = EncodedInt.FromByteArray(bytes);
                    }
                }

                return _removedAdsOffState;
            }
        }

        public void RemoveAds()
        {
            // Only starts the purchase; the result arrives later through ProcessPurchase or
            // OnPurchaseFailed.
            BuyProductId(RemoveAdsId);
        }

        public void FreeThisDevice(string response)
        {
            // Unlocks ad removal only when the decoded bytes, read as ASCII, equal this device's
            // identifier; any other response is silently ignored.
            var codedId = BaseNumEncoding.FastDecoding(response);
            if (Encoding.ASCII.GetString(codedId) == SystemInfo.deviceUniqueIdentifier)
            {
                UserManager.ActiveUser.AdsState = RemovedAdsOffState;
                UserManager.SaveData();
                AdsRemoved();
            }
        }

        private void Awake()
        {
            // Whenever the active user changes, listeners are told if the new user already carries
            // this device's marker; nothing is raised otherwise.
            UserManager.UserSwitched += () =>
            {
                if (UserManager.ActiveUser.AdsState == RemovedAdsOffState)
                {
                    AdsRemoved();
                }
            };
        }

        private void Start()
        {
            // UnityPurchasing.Initialize answers asynchronously through OnInitialized or
            // OnInitializeFailed on this object.
            if (!IsInitialized)
            {
                //IAP SERVICE INITIAL SETUP 
                var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
                builder.AddProduct(RemoveAdsId, ProductType.NonConsumable);
                // Cleared before the call, so AdsState reports Pending until the store's callback
                // arrives.
                _initializedFeedbackReceived = false;

                UnityPurchasing.Initialize(this, builder);
            }
        }

        private void BuyProductId(string id)
        {
            if (!IsInitialized) return; //SERVICE NOT READY
            var product = _storeController.products.WithID(id);
            // A non-consumable that already has a receipt is not bought again.
            if (product != null && product.availableToPurchase && !product.hasReceipt)
            {
                _storeController.InitiatePurchase(product); // BUY THE PRODUCT.
            }
        }

        public void OnInitializeFailed(InitializationFailureReason error) { }


        public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
        {
            // Completes only purchases of the ad-removal product that carry a receipt. Anything
            // else is returned as Pending, which leaves it unfinished in Unity IAP.
            if (e.purchasedProduct != null && e.purchasedProduct.definition.storeSpecificId == RemoveAdsId &&
                e.purchasedProduct.hasReceipt)
            {
                UserManager.ActiveUser.AdsState = RemovedAdsOffState;
                UserManager.SaveData();
                AdsRemoved();
                return PurchaseProcessingResult.Complete;
            }

            return PurchaseProcessingResult.Pending;
        }


        public void OnPurchaseFailed(Product i, PurchaseFailureReason p) { }

        /// <summary>
        /// Unity IAP calls this after a successful Initialize; from here on, IsInitialized is true.
        /// </summary>
        public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
        {
            _storeController = controller;
            _extensionProvider = extensions;
            _initializedFeedbackReceived = true;
        }

        /// <summary>
        /// Pending means the store has not yet answered initialization.
        /// </summary>
        public enum AdsStates
        {
            Active,
            Removed,
            Pending
        }
    }
}
